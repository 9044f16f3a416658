/*
 * Runs a PostgreSQL query and turns each row into a lookup, with the first column as the numeric
 * key and the second as text, and checks whether a lookup carries a given cash key.
 */
using System.Data;
using Npgsql;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{

    private static async Task<List<MasterLookup>> ReadLookupsAsync(NpgsqlConnection cn, string sql, CancellationToken ct)
    {
        var list = new List<MasterLookup>();
        await using var c = cn.CreateCommand();
        c.CommandText = sql;
        await using var r = await c.ExecuteReaderAsync(ct);
        // Column 0 is turned into text and then into a long, so 42 becomes 42L; the third lookup
        // field is left null.
        while (await r.ReadAsync(ct))
            list.Add(new MasterLookup(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString(), null));
        return list;
    }

    /// <summary>
    /// Compares only the numeric key and ignores the text.
    /// </summary>
    private static bool IsCashLookup(MasterLookup x, long cash) => x.No == cash;
}
