/*
 * Loads the lookup data a purchase-entry form needs for one user, after checking that the user may
 * query that form. One open connection serves, in order, the permission check, the user's own row,
 * and four lookup lists, from which a default account and a default activity are picked.
 */
using System.Data;
using Microsoft.Extensions.Options;
using Npgsql;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<PurchaseSetup> GetPurchaseSetupAsync(long userNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // The permission check runs first, before any data is read.
        await RequireFormPermissionAsync(cn, userNo, "fwatir_in", "query", ct);

        long user;
        long cash;
        {
            await using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT COALESCE(F_POX,0),COALESCE(HISAB_NO,0) FROM USERS WHERE US_NO=:U";
            cmd.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = userNo;
            await using var rd = await cmd.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
            // A missing user row throws; null columns on an existing row become 0.
            if (!await rd.ReadAsync(ct)) throw new InvalidOperationException("USER_NOT_FOUND");
            user = Convert.ToInt64(rd.GetValue(0).ToString());
            cash = Convert.ToInt64(rd.GetValue(1).ToString());
        }

        var suppliers = await ReadLookupsAsync(cn, "SELECT P_NO,COALESCE(P_NAME,TO_CHAR(P_NO)) FROM POX WHERE COALESCE(MASTAR,1)=1 ORDER BY P_NO", ct);
        var banks = await ReadLookupsAsync(cn, "SELECT T_NO,COALESCE(T_NAME,TO_CHAR(T_NO)) FROM TYPE_ACCOUNT WHERE TYPE_NO=2 ORDER BY T_NAME", ct);
        var accounts = await ReadLookupsAsync(cn, "SELECT ACC_NO,COALESCE(ACC_NAME,TO_CHAR(ACC_NO)) FROM ACC_TREE WHERE PARENT_ACC IN(102001,102003) ORDER BY ACC_NO", ct);
        var activities = await ReadLookupsAsync(cn, "SELECT ACT_NO,COALESCE(ACT_NAME,TO_CHAR(ACT_NO)) FROM ACTIVITIES ORDER BY ACT_NO", ct);
        // Prefers the user's own account if it is listed, else the first listed, else 0 when none;
        // e.g. cash 5 with accounts [7,9] gives 7.
        var chosen = accounts.Any(x => x.No == cash) ? cash : accounts.FirstOrDefault()?.No ?? 0;
        // An activity is preselected only when exactly one exists; otherwise it stays null.
        var cb = activities.Count == 1 ? activities[0].No : (long?)null;
        return new PurchaseSetup(suppliers, banks, accounts, user, chosen, activities, cb);
    }
}
