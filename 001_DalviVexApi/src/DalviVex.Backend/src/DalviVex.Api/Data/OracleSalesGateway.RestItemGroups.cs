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
    public async Task<InventoryInquirySetup> QueryInventoryInquirySetupAsync(long userNo = 1, string formName = InventoryFormNames.InventoryQuery, CancellationToken ct = default)
    {
        formName = formName.ToLowerInvariant();
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, formName, "query", ct);
        long user = 1, f_pox = 0;
        var manager = false;
        await using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = "SELECT COALESCE(ACT_NO,1),COALESCE(MANAGER,0),COALESCE(F_POX,0) FROM USERS WHERE US_NO=:U";
            cmd.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = userNo;
            await using var r = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
            if (!await r.ReadAsync(ct)) throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
            user = Convert.ToInt64(r.GetValue(0).ToString());
            manager = Convert.ToInt32(r.GetValue(1).ToString()) == 1;
            f_pox = Convert.ToInt64(r.GetValue(2).ToString());
        }
        var masterPox = await QueryIdReferenceRowsAsync("SELECT P_NO,COALESCE(P_NAME,TO_CHAR(P_NO)) FROM POX WHERE COALESCE(MASTAR,1)=1 ORDER BY P_NO", ct);
        var activities = await QueryIdReferenceRowsAsync(manager ? "SELECT ACT_NO,COALESCE(ACT_NAME,TO_CHAR(ACT_NO)) FROM ACTIVITIES ORDER BY ACT_NAME" : $"SELECT ACT_NO,COALESCE(ACT_NAME,TO_CHAR(ACT_NO)) FROM ACTIVITIES WHERE ACT_NO={user}", ct);
        var sanaf = await QueryIdReferenceRowsAsync("SELECT TA_NO,COALESCE(TA_NAME,TO_CHAR(TA_NO)) FROM TASNIF ORDER BY TA_NAME", ct);
        var today = DateTime.Today;
        return new InventoryInquirySetup(masterPox, activities, sanaf, f_pox > 0 ? f_pox : masterPox.FirstOrDefault()?.No ?? 0, user, manager, today);
    }

    /// <summary>
    /// inventory_query reference rows including MASTAR/PARENT for pox_window rendering.
    /// Runs the given query, binding :U to the user's activity when the query uses it.
    /// </summary>
    public async Task<IReadOnlyList<InventoryReferenceRow>> QueryInventoryReferenceRowsAsync(long userNo, string formName, string query, CancellationToken ct = default)
    {
        formName = formName.ToLowerInvariant();
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, formName, "query", ct);
        string sql = query?.Trim() ?? "";
        long user = 1;
        var isManager = false;
        await using (var ucmd = cn.CreateCommand())
        {
            ucmd.CommandText = "SELECT COALESCE(ACT_NO,1),COALESCE(MANAGER,0) FROM USERS WHERE US_NO=:U";
            ucmd.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = userNo;
            await using var ur = await ucmd.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
            if (!await ur.ReadAsync(ct)) throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
            user = Convert.ToInt64(ur.GetValue(0).ToString());
            isManager = Convert.ToInt32(ur.GetValue(1).ToString()) == 1;
        }

        var rows = new List<InventoryReferenceRow>();
        await using var cmd2 = cn.CreateCommand();
        cmd2.CommandText = sql;
        if (sql.IndexOf(":U", StringComparison.Ordinal) >= 0) cmd2.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = user;
        await using var r2 = await cmd2.ExecuteReaderAsync(System.Data.CommandBehavior.SequentialAccess, ct);
        int n2 = r2.FieldCount;
        while (await r2.ReadAsync(ct))
        {
            var vals = new string?[n2];
            for (int i = 0; i < n2; i++) vals[i] = r2.IsDBNull(i) ? null : r2.GetValue(i).ToString();
            if (n2 >= 2)
            {
                string mastar = n2 > 3 ? vals[3] ?? "1" : "1";
                string parent = n2 > 2 ? vals[2] ?? "'" : "'";
                rows.Add(new InventoryReferenceRow(vals[0]!, vals[1] ?? vals[0]!, mastar, parent));
            }
            else
            {
                // fallback for unexpected single column
                rows.Add(new InventoryReferenceRow(vals[0]!, vals[0]!, "1", "'"));
            }
        }
        return rows;
    }
}
