/*
 * Runs one cleanup job's deletion inside a single serializable transaction. The journal is checked
 * first, then references are re-read and linked items set aside. The remaining items are deleted
 * and the result journaled, all committed together.
 */
using System.Data;
using System.Text.Json;
using Npgsql;

namespace DalviVex.Api;

public sealed partial class ItemCleanupDatabase
{
    // Deletes the approved items that nothing references at the time of deletion (the rest are counted as protected)
    // and journals the result under the job id; a job already journaled returns its journaled result.
    public async Task<ItemCleanupResult> DeleteApprovedAsync(Guid id, long[] eligibleIds, CancellationToken ct)
    {
        // EnsureJournalAsync runs before the transaction starts, so the journal table can be
        // queried and written inside it.
        await using var cn = new NpgsqlConnection(_cs); await cn.OpenAsync(ct); await EnsureJournalAsync(cn, ct);
        // Serializable isolation keeps the reference check and the deletes consistent with each
        // other. If a concurrent change conflicts, a statement or the commit fails and everything
        // rolls back.
        await using var tx = await cn.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            await using (var c = cn.CreateCommand())
            {
                c.Transaction = tx; c.CommandText = "SELECT result_json::text FROM pritezo.item_cleanup_execution WHERE job_id=@id"; c.Parameters.AddWithValue("id", id);
                // A job that is already journaled ends here without reading references or deleting
                // anything.
                if (await c.ExecuteScalarAsync(ct) is string done) { await tx.RollbackAsync(ct); return JsonSerializer.Deserialize<ItemCleanupResult>(done)!; }
            }
            var (stocktake, refs) = await DependenciesAsync(cn, tx, ct); var linked = await LinkedIdsAsync(cn, tx, stocktake, refs, ct);
            // For example, eligible [5,5,7,9] with 7 linked gives approved [5,7,9], kept [7] and
            // ids [5,9].
            var approved = eligibleIds.Distinct().ToArray(); var kept = approved.Where(linked.Contains).ToArray(); var ids = approved.Except(kept).ToArray();
            var samples = new List<string>();
            await using (var c = cn.CreateCommand())
            {
                // At most 20 protected items are listed, lowest number first, each as the number,
                // a dash and the name.
                c.Transaction = tx; c.CommandText = "SELECT it_no,COALESCE(it_name,'') FROM items WHERE it_no=ANY(@ids) ORDER BY it_no LIMIT 20"; c.Parameters.AddWithValue("ids", kept);
                await using var r = await c.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct)) samples.Add($"{r.GetInt64(0)} — {r.GetString(1)}");
            }
            int deleted;
            await using (var c = cn.CreateCommand())
            {
                // The bar_items rows go first, so none is left behind for an item about to be
                // deleted. Only the items delete is counted.
                c.Transaction = tx; c.CommandText = "DELETE FROM bar_items WHERE it_no=ANY(@ids)"; c.Parameters.AddWithValue("ids", ids); await c.ExecuteNonQueryAsync(ct);
                c.CommandText = "DELETE FROM items WHERE it_no=ANY(@ids)"; deleted = await c.ExecuteNonQueryAsync(ct);
            }
            var result = new ItemCleanupResult(deleted, kept.Length, samples.ToArray());
            await using (var c = cn.CreateCommand())
            {
                // The journal is written in the same transaction, so a retry with the same id sees
                // either the full result or nothing.
                c.Transaction = tx; c.CommandText = "INSERT INTO pritezo.item_cleanup_execution(job_id,result_json) VALUES(@id,@json::jsonb)";
                c.Parameters.AddWithValue("id", id); c.Parameters.AddWithValue("json", JsonSerializer.Serialize(result)); await c.ExecuteNonQueryAsync(ct);
            }
            await tx.CommitAsync(ct);
            return result;
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }
}
