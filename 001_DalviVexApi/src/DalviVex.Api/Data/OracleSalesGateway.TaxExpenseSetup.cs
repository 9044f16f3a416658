/*
 * Builds the lookup data for the expenses form on a single connection: it checks the user's query
 * permission, reads the user's account number, loads three lookup lists, and derives a default
 * account from the bank list.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;
namespace DalviVex.Api.Data;
public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<TaxExpenseSetup> GetTaxExpenseSetupAsync(long userNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "fwatir_expenses", "query", ct);
        var cash=0L;
        await using(var cmd=cn.CreateCommand())
        {cmd.CommandText="SELECT COALESCE(HISAB_NO,0) FROM USERS WHERE US_NO=:U";
            // If no user row matches, the scalar is null, and Convert.ToInt64 on a null string
            // yields 0.
            cmd.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=userNo;cash=Convert.ToInt64((await cmd.ExecuteScalarAsync(ct))?.ToString());}
        var expenses=await ReadLookupsAsync(cn,"SELECT T_NO,COALESCE(T_NAME,TO_CHAR(T_NO)) FROM TYPE_ACCOUNT WHERE TYPE_NO=2 ORDER BY T_NAME",ct);
        // Only leaf accounts are listed: those with no child row pointing at them through
        // PARENT_ACC.
        var cash102=await ReadLookupsAsync(cn,"SELECT ACC_NO,COALESCE(ACC_NAME,TO_CHAR(ACC_NO)) FROM ACC_TREE A WHERE TO_CHAR(ACC_NO) LIKE '3%' AND NOT EXISTS(SELECT 1 FROM ACC_TREE C WHERE C.PARENT_ACC=A.ACC_NO) ORDER BY ACC_NO",ct);
        var banks=await ReadLookupsAsync(cn,"SELECT ACC_NO,COALESCE(ACC_NAME,TO_CHAR(ACC_NO)) FROM ACC_TREE WHERE PARENT_ACC IN(102001,102003) ORDER BY ACC_NO",ct);
        // The user's account is kept only when it appears among the banks; otherwise the first
        // bank is used, or 0 when the list is empty.
        var defaultCash=banks.Any(x=>x.No==cash)?cash:banks.FirstOrDefault()?.No??0;
        return new(expenses,cash102,banks,defaultCash,DefaultCostCenterNo:1);
    }
}
