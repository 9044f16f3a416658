/*
 * Builds the inventory inquiry setup packet on one open connection: checks query permission on the
 * form, reads the user's activity, manager flag and default POX, then loads master POX, activity
 * and classification lookups with today's date.
 */
using Npgsql;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

/// <summary>
/// Inventory inquiry reference queries of <see cref="OracleSalesGateway"/>.
/// </summary>
public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// inventory_setup packet: master POX list, activities, classifications, default POX, active user and today.
    /// Master-POX semantics: <c>MASTAR</c>=1 are master departments.
    /// </summary>
    public async Task<InventoryInquirySetup> GetInventoryInquirySetupAsync(long userNo = 1, string formName = InventoryFormNames.InventoryQuery, CancellationToken ct = default)
    {
        formName = formName.ToLowerInvariant();
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, formName, "query", ct);
        long user = 1, f_pox = 0;
        var manager = false;
        await using (var cmd = cn.CreateCommand())
        {
            // COALESCE gives defaults: a null activity becomes 1, a null manager flag 0 and a null
            // default POX 0.
            cmd.CommandText = "SELECT COALESCE(ACT_NO,1),COALESCE(MANAGER,0),COALESCE(F_POX,0) FROM USERS WHERE US_NO=:U";
            cmd.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = userNo;
            await using var r = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
            // A missing user row ends the call with ACTIVE_USER_NOT_FOUND instead of keeping the 1
            // and 0 defaults set above.
            if (!await r.ReadAsync(ct)) throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
            user = Convert.ToInt64(r.GetValue(0).ToString());
            manager = Convert.ToInt32(r.GetValue(1).ToString()) == 1;
            f_pox = Convert.ToInt64(r.GetValue(2).ToString());
        }
        var masterPox = await ReadItemLookupsAsync(cn, "SELECT P_NO,COALESCE(P_NAME,TO_CHAR(P_NO)) FROM POX WHERE COALESCE(MASTAR,1)=1 ORDER BY P_NO", ct);
        // Managers get every activity ordered by name; others get only the row for the ACT_NO read
        // from USERS.
        var activities = await ReadItemLookupsAsync(cn, manager ? "SELECT ACT_NO,COALESCE(ACT_NAME,TO_CHAR(ACT_NO)) FROM ACTIVITIES ORDER BY ACT_NAME" : $"SELECT ACT_NO,COALESCE(ACT_NAME,TO_CHAR(ACT_NO)) FROM ACTIVITIES WHERE ACT_NO={user}", ct);
        var sanaf = await ReadItemLookupsAsync(cn, "SELECT TA_NO,COALESCE(TA_NAME,TO_CHAR(TA_NO)) FROM TASNIF ORDER BY TA_NAME", ct);
        var today = DateTime.Today;
        // Default POX is F_POX when positive, else the first master POX by P_NO, else 0; for
        // example, F_POX 0 with master POX 3 and 7 gives 3.
        return new InventoryInquirySetup(masterPox, activities, sanaf, f_pox > 0 ? f_pox : masterPox.FirstOrDefault()?.No ?? 0, user, manager, today);
    }
}
