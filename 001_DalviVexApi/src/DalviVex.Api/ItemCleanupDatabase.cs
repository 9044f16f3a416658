/*
 * Finds the items that no other table refers to, so that they can be offered for removal, and
 * keeps a journal of finished cleanup jobs keyed by job id. PreviewAsync gets the referencing
 * columns from the catalog through DependenciesAsync, loads every value in those columns into one
 * set with LinkedIdsAsync, then walks the items table in id order and sorts each row into eligible
 * or protected. Each journal method creates the journal table on demand before it reads, so both
 * work on a database where it does not exist yet.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace DalviVex.Api;

public sealed record ItemCleanupPreviewResult(long[] EligibleIds, int ProtectedCount, string[] ProtectedSamples);
public sealed record ItemCleanupResult(int DeletedCount, int ProtectedCount, string[] ProtectedSamples);

public sealed partial class ItemCleanupDatabase(IConfiguration configuration)
{
    /// <summary>
    /// Read once at construction; a missing key throws, so a misconfigured database fails when the
    /// service is built rather than on first use.
    /// </summary>
    private readonly string _cs = configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("PostgreSQL connection is not configured.");

    private static async Task<List<(string Table, string Column)>> OtherReferencesAsync(NpgsqlConnection cn, NpgsqlTransaction? tx, CancellationToken ct)
    {
        var rows = new List<(string, string)>();
        await using var c = cn.CreateCommand();
        c.Transaction = tx;
        // The first half picks columns named it_no, item_no or alternate_item_no in ordinary or
        // partitioned tables of the two schemas. The second adds single-column foreign keys that
        // point at items, whatever their name. UNION drops a column that matches both. The items
        // tables are left out, and so are the two detail tables that LinkedIdsAsync adds itself.
        // format('%I') quotes the names so they can be put straight into later SQL.
        c.CommandText = """
SELECT format('%I.%I',n.nspname,t.relname),format('%I',a.attname)
FROM pg_class t JOIN pg_namespace n ON n.oid=t.relnamespace
JOIN pg_attribute a ON a.attrelid=t.oid AND a.attnum>0 AND NOT a.attisdropped
WHERE n.nspname IN('pritezo','public') AND t.relkind IN('r','p')
  AND lower(t.relname) NOT IN('items','bar_items','tafasil_sale','tafasil_gard')
  AND lower(a.attname) IN('it_no','item_no','alternate_item_no')
UNION
SELECT format('%I.%I',n.nspname,t.relname),format('%I',a.attname)
FROM pg_constraint f JOIN pg_class t ON t.oid=f.conrelid JOIN pg_namespace n ON n.oid=t.relnamespace
JOIN pg_attribute a ON a.attrelid=t.oid AND a.attnum=f.conkey[1]
WHERE f.contype='f' AND f.confrelid='items'::regclass AND cardinality(f.conkey)=1
  AND lower(t.relname) NOT IN('items','bar_items','tafasil_sale','tafasil_gard')
""";
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) rows.Add((r.GetString(0), r.GetString(1)));
        return rows;
    }

    private static async Task<(bool Stocktake, List<(string Table, string Column)> Refs)> DependenciesAsync(NpgsqlConnection cn, NpgsqlTransaction? tx, CancellationToken ct)
    {
        var refs = await OtherReferencesAsync(cn, tx, ct); await using var c = cn.CreateCommand(); c.Transaction = tx;
        // to_regclass yields null instead of an error when the table is absent, so this flag tells
        // whether tafasil_gard exists.
        c.CommandText = "SELECT to_regclass('tafasil_gard') IS NOT NULL";
        return ((bool)(await c.ExecuteScalarAsync(ct))!, refs);
    }

    private static async Task<HashSet<long>> LinkedIdsAsync(NpgsqlConnection cn, NpgsqlTransaction? tx, bool stocktake, List<(string Table, string Column)> refs, CancellationToken ct)
    {
        // tafasil_sale is always scanned, tafasil_gard only when it exists, and then every
        // catalog-found column.
        var sources = new List<(string T,string C)> { ("tafasil_sale","it_no") }; if (stocktake) sources.Add(("tafasil_gard","it_no")); sources.AddRange(refs);
        var ids = new HashSet<long>();
        foreach (var s in sources)
        {
            await using var c = cn.CreateCommand(); c.Transaction = tx;
            // Table and column names come already quoted from the catalog query.
            c.CommandText = $"SELECT DISTINCT {s.C} FROM {s.T} WHERE {s.C} IS NOT NULL";
            await using var r = await c.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) if (long.TryParse(r.GetValue(0).ToString(), out var id)) ids.Add(id);
        }
        return ids;
    }

    public async Task<ItemCleanupPreviewResult> PreviewAsync(CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_cs); await cn.OpenAsync(ct);
        var (stocktake, refs) = await DependenciesAsync(cn, null, ct); var linked = await LinkedIdsAsync(cn, null, stocktake, refs, ct);
        var ids = new List<long>(); var samples = new List<string>(); var protectedCount = 0;
        await using var c = cn.CreateCommand(); c.CommandText = "SELECT i.it_no,COALESCE(i.it_name,'') FROM items i ORDER BY i.it_no";
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Every protected row is counted, but only the first 20 are kept as samples.
            if (linked.Contains(r.GetInt64(0))) { protectedCount++; if (samples.Count < 20) samples.Add($"{r.GetInt64(0)} — {r.GetString(1)}"); continue; }
            // Throws as soon as the 100001st eligible id arrives, so no partial list is returned.
            ids.Add(r.GetInt64(0)); if (ids.Count > 100000) throw new InvalidOperationException("TOO_MANY_UNUSED_ITEMS: يلزم تقسيم المهمة إلى دفعات.");
        }
        return new(ids.ToArray(), protectedCount, samples.ToArray());
    }

    /// <summary>
    /// Runs on every journal call, so a fresh database gets the table before it is read.
    /// </summary>
    private async Task EnsureJournalAsync(NpgsqlConnection cn, CancellationToken ct)
    { await using var c = cn.CreateCommand(); c.CommandText = "CREATE TABLE IF NOT EXISTS pritezo.item_cleanup_execution(job_id uuid PRIMARY KEY,result_json jsonb NOT NULL,completed_at timestamptz NOT NULL DEFAULT now())"; await c.ExecuteNonQueryAsync(ct); }

    public async Task<bool> HasJournalAsync(Guid id, CancellationToken ct)
    { await using var cn = new NpgsqlConnection(_cs); await cn.OpenAsync(ct); await EnsureJournalAsync(cn, ct); await using var c = cn.CreateCommand(); c.CommandText = "SELECT EXISTS(SELECT 1 FROM pritezo.item_cleanup_execution WHERE job_id=@id)"; c.Parameters.AddWithValue("id", id); return (bool)(await c.ExecuteScalarAsync(ct))!; }

    public async Task<ItemCleanupResult?> ReadJournalAsync(Guid id, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_cs); await cn.OpenAsync(ct); await EnsureJournalAsync(cn, ct);
        await using var c = cn.CreateCommand(); c.CommandText = "SELECT result_json::text FROM pritezo.item_cleanup_execution WHERE job_id=@id"; c.Parameters.AddWithValue("id", id);
        var json = await c.ExecuteScalarAsync(ct) as string;
        // With no row for the job the scalar is null, and so is the result.
        return json is null ? null : JsonSerializer.Deserialize<ItemCleanupResult>(json);
    }
}
