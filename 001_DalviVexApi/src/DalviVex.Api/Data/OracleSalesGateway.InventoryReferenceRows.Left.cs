/*
 * Looks up the caller's activity number in USERS, then runs a caller-supplied SQL text on the same
 * connection and turns each result row into an InventoryReferenceRow of strings. The first column
 * is the key, the second its label, the third the parent and the fourth the MASTAR value. Defaults
 * fill in any column that is absent or null.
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
    /// inventory_query reference rows including MASTAR/PARENT for pox_window rendering.
    /// Runs the given query, binding :U to the user's activity when the query uses it.
    /// </summary>
    public async Task<IReadOnlyList<InventoryReferenceRow>> QueryInventoryReferenceRowsAsync(long userNo, string formName, string query, CancellationToken ct = default)
    {
        // The lowered name is what RequireFormPermissionAsync receives; it is awaited before any
        // other query, so if it throws nothing else is read.
        formName = formName.ToLowerInvariant();
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, formName, "query", ct);
        string sql = query?.Trim() ?? "";
        long user = 1;
        var isManager = false;
        await using (var ucmd = cn.CreateCommand())
        {
            // COALESCE makes a user without an activity count as activity 1 and a null MANAGER
            // count as 0; a missing user row throws ACTIVE_USER_NOT_FOUND.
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
        // The search is ordinal and case-sensitive, and :U is bound to the activity number read
        // above, not to userNo.
        if (sql.IndexOf(":U", StringComparison.Ordinal) >= 0) cmd2.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = user;
        await using var r2 = await cmd2.ExecuteReaderAsync(System.Data.CommandBehavior.SequentialAccess, ct);
        int n2 = r2.FieldCount;
        while (await r2.ReadAsync(ct))
        {
            var vals = new string?[n2];
            for (int i = 0; i < n2; i++) vals[i] = r2.IsDBNull(i) ? null : r2.GetValue(i).ToString();
            if (n2 >= 2)
            {
                // Missing or null columns fall back to "1" for MASTAR and "'" for the parent, so a
                // three-column row 5, Box, 7 gives parent 7 and MASTAR 1. A null second column
                // reuses the first as the label.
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
