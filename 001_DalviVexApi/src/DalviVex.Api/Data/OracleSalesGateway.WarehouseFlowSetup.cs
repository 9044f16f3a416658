/*
 * Loads the warehouse choices shown to a user after a permission check, and tells whether that
 * user may pick any warehouse or only their own.
 */
namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway
{
    public async Task<Contracts.WarehouseFlowSetup> GetWarehouseFlowSetupAsync(long userNo,CancellationToken ct){
        await using var cn=new Npgsql.NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn,userNo,"wared_to_store","query",ct);
        // The warehouse comes from F_POX, or 0 when null, and the flag is set when MANAGER or
        // STATE_JARD is 1. The reader is disposed early because the connection can't run the next
        // command while it is open.
        await using var u=cn.CreateCommand();u.CommandText="SELECT COALESCE(F_POX,0),CASE WHEN COALESCE(MANAGER,0)=1 OR COALESCE(STATE_JARD,0)=1 THEN 1 ELSE 0 END FROM USERS WHERE US_NO=:U";u.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=userNo;await using var ru=await u.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow,ct);if(!await ru.ReadAsync(ct))throw new InvalidOperationException("USER_NOT_FOUND");var warehouse=Convert.ToInt64(ru.GetValue(0).ToString());var all=Convert.ToInt32(ru.GetValue(1).ToString())==1;await ru.DisposeAsync();
        // When CANALL is 0, only the row whose P_NO equals the user's warehouse passes. A null
        // name falls back to the number as text.
        var rows=new List<Contracts.MasterLookup>();await using var cmd=cn.CreateCommand();cmd.CommandText="SELECT P_NO,COALESCE(P_NAME,TO_CHAR(P_NO)) FROM POX WHERE COALESCE(MASTAR,1)=1 AND (:CANALL=1 OR P_NO=:P) ORDER BY P_NO";cmd.Parameters.Add("CANALL",NpgsqlTypes.NpgsqlDbType.Integer).Value=all?1:0;cmd.Parameters.Add("P",NpgsqlTypes.NpgsqlDbType.Bigint).Value=warehouse;await using var r=await cmd.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),r.GetValue(1).ToString(),null));
        // The result holds the list, the user's warehouse and the flag.
        return new(rows,warehouse,all);
    }
}
