/*
 * Searches purchase invoice headers for one user, returning at most 500 rows with the newest
 * first. It opens one connection, checks that the user has query permission on the governing form,
 * and reads the user's account scope and manager flag. It then runs a single filtered query and
 * maps each row into a PurchaseSearchRow.
 */
using DalviVex.Api.Contracts;
using Npgsql;
using NpgsqlTypes;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Form name passed to RequireFormPermissionAsync with the "query" action.
    /// </summary>
    private const string GovernorFunction = "fwatir_in";

    public async Task<IReadOnlyList<PurchaseSearchRow>> SearchPurchasesAsync(long userNo, long? supplierNo, DateTime? from, DateTime? to, string? itemQuery, int? paymentType, int? confirmed, CancellationToken ct)
    {
        // The permission check runs on the open connection before the user lookup and the search.
        await using var conn=new NpgsqlConnection(_connectionString); await conn.OpenAsync(ct); await RequireFormPermissionAsync(conn,userNo,GovernorFunction,"query",ct);
        long scope; bool manager;
        // A null ACT_NO gives scope 1, and only MANAGER = 1 counts as a manager. A missing user
        // throws USER_NOT_FOUND.
        await using(var u=conn.CreateCommand()){u.CommandText="SELECT COALESCE(ACT_NO,1),COALESCE(MANAGER,0) FROM USERS WHERE US_NO=:U";u.Parameters.Add("U",NpgsqlDbType.Bigint).Value=userNo;await using var r=await u.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow,ct);if(!await r.ReadAsync(ct))throw new InvalidOperationException("USER_NOT_FOUND");scope=Convert.ToInt64(r.GetValue(0).ToString());manager=Convert.ToInt32(r.GetValue(1).ToString())==1;}
        // Each null parameter switches its filter off. Managers see every account, while other
        // users see rows whose ACT_NO equals their scope or is null. A paymentType of 0 or a
        // negative confirmed value also means "any". Dates compare by day, so the to date is
        // inclusive. For itemQuery " ab ", Q is "ab" and LIKEQ is "%AB%". The query matches that
        // text against upper-cased name or barcode, or against the item number.
        await using(var c=conn.CreateCommand()){c.CommandText=@"  SELECT F.FS_NO,COALESCE(F.P_NO,TO_CHAR(F.FS_NO)),F.FS_DATE,F.TYPE_OP,
         DECODE(F.TYPE_OP,5,'نقدي',6,'آجل'),F.T_NO,COALESCE(F.CUST_NAME,COALESCE(T.T_NAME,'')),
         COALESCE(F.T_POX,F.F_POX),COALESCE(P.P_NAME,''),COALESCE(F.COMMITED_BUY,1),COALESCE(F.AMOUNT,0),COALESCE(F.NETTAX,0),
         COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0),
         COALESCE((SELECT LEFT(STRING_AGG(D.IT_NAME,', ' ORDER BY D.M),700) FROM TAFASIL_SALE D WHERE D.FS_NO=F.FS_NO),'')
  FROM FWATIR_SALE F LEFT JOIN TYPE_ACCOUNT T ON T.T_NO=F.T_NO LEFT JOIN POX P ON P.P_NO=COALESCE(F.T_POX,F.F_POX)
  WHERE F.TYPE_OP IN(5,6) AND F.BOXIN IS NULL AND COALESCE(F.F_DELETE,1)=1
    AND (:M=1 OR COALESCE(F.ACT_NO,:A)=:A)
    AND (:SUP IS NULL OR F.T_NO=:SUP)
    AND (:D1 IS NULL OR TRUNC(F.FS_DATE)>=TRUNC(:D1))
    AND (:D2 IS NULL OR TRUNC(F.FS_DATE)<=TRUNC(:D2))
    AND (:PAY IS NULL OR F.TYPE_OP=:PAY)
    AND (:CONF IS NULL OR COALESCE(F.COMMITED_BUY,1)=:CONF)
    AND (:Q IS NULL OR EXISTS(SELECT 1 FROM TAFASIL_SALE X WHERE X.FS_NO=F.FS_NO AND (UPPER(COALESCE(X.IT_NAME,'')) LIKE :LIKEQ OR UPPER(COALESCE(X.BARCODE,'')) LIKE :LIKEQ OR TO_CHAR(X.IT_NO) LIKE :LIKEQ)))
  ORDER BY F.FS_NO DESC LIMIT 500";c.Parameters.Add("M",NpgsqlDbType.Integer).Value=manager?1:0;c.Parameters.Add("A",NpgsqlDbType.Bigint).Value=scope;c.Parameters.Add("SUP",NpgsqlDbType.Bigint).Value=supplierNo==null?DBNull.Value:supplierNo.Value;c.Parameters.Add("D1",NpgsqlDbType.Timestamp).Value=from==null?DBNull.Value:from.Value.Date;c.Parameters.Add("D2",NpgsqlDbType.Timestamp).Value=to==null?DBNull.Value:to.Value.Date;c.Parameters.Add("PAY",NpgsqlDbType.Integer).Value=paymentType==null||paymentType==0?DBNull.Value:paymentType.Value;c.Parameters.Add("CONF",NpgsqlDbType.Integer).Value=confirmed==null||confirmed<0?DBNull.Value:confirmed.Value;c.Parameters.Add("Q",NpgsqlDbType.Varchar).Value=string.IsNullOrWhiteSpace(itemQuery)?DBNull.Value:itemQuery.Trim();c.Parameters.Add("LIKEQ",NpgsqlDbType.Varchar).Value="%"+itemQuery?.Trim().ToUpperInvariant()+"%";
        var list=new List<PurchaseSearchRow>();await using var rd=await c.ExecuteReaderAsync(ct);
        while(await rd.ReadAsync(ct)){
            // A null supplier or warehouse reads as an empty string, which TryParse turns into 0.
            long.TryParse(rd.GetValue(5).ToString(),out var supplier); long.TryParse(rd.GetValue(7).ToString(),out var warehouse);
            // The confirmed flag is true when COMMITED_BUY is 1. Column 12 is AMOUNT plus NETTAX,
            // and column 13 holds the item names, cut to 700 characters.
            list.Add(new PurchaseSearchRow(Convert.ToInt64(rd.GetValue(0).ToString()),rd.GetValue(1).ToString()!,rd.GetDateTime(2),Convert.ToInt32(rd.GetValue(3).ToString()),rd.GetValue(4).ToString()!,supplier,rd.GetValue(6).ToString()!,warehouse,rd.GetValue(8).ToString()!,Convert.ToInt32(rd.GetValue(9).ToString())==1,Convert.ToDecimal(rd.GetValue(10).ToString()),Convert.ToDecimal(rd.GetValue(11).ToString()),Convert.ToDecimal(rd.GetValue(12).ToString()),rd.GetValue(13).ToString()!));
        }
        return list;
        }
    }
}
