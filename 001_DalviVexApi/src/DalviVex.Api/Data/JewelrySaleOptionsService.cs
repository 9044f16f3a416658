/*
 * Reads and replaces jewelry sale options per category in PostgreSQL. ReadAsync groups all stored
 * options by category in their saved order. SaveAsync validates a full replacement list for one
 * category and confirms the requesting user is an active manager. It then deletes and reinserts
 * that category's rows inside one transaction.
 */
using Npgsql;

namespace DalviVex.Api.Data;

public sealed class JewelrySaleOptionsService(IConfiguration configuration)
{
    /// <summary>
    /// Read once at construction, so a missing setting makes creating the service throw.
    /// </summary>
    private readonly string _connectionString = configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("PostgreSQL connection string is not configured.");
    public async Task<Dictionary<string, List<JewelrySaleOption>>> ReadAsync(CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await using var command = cn.CreateCommand();
        // Ordering by sort_order within each category keeps every list in the order it was saved.
        command.CommandText = "SELECT category,option_name,is_default FROM pritezo.jewelry_sale_options ORDER BY category,sort_order,option_name";
        // The three categories are pre-seeded, so callers always get metal, condition and stone
        // keys even when no rows exist.
        var result = new Dictionary<string, List<JewelrySaleOption>>() { ["metal"] = [], ["condition"] = [], ["stone"] = [] };
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) result[reader.GetString(0)].Add(new(reader.GetString(1), reader.GetBoolean(2)));
        return result;
    }
    public async Task SaveAsync(JewelrySaleOptionsSaveRequest request, CancellationToken ct)
    {
        if (request.Category is not ("metal" or "condition" or "stone")) throw new InvalidOperationException("JEWELRY_OPTION_CATEGORY_INVALID");
        // Names are trimmed before validation, so the length and uniqueness checks apply to the
        // trimmed text.
        var options = request.Options.Select(x => new JewelrySaleOption(x.Name.Trim(), x.IsDefault)).ToList();
        // Allows at most 30 options, each 1 to 60 characters, with no case-insensitive duplicates
        // and at most one default. An empty list passes and clears the category.
        if (options.Count > 30 || options.Any(x => x.Name.Length is < 1 or > 60) || options.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != options.Count || options.Count(x => x.IsDefault) > 1)
            throw new InvalidOperationException("JEWELRY_OPTIONS_INVALID");
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await using var tx = await cn.BeginTransactionAsync(ct);
        // The scalar is true only for a user who has manager = 1 and is not deleted. An unknown
        // user returns no row, so null, and is refused as well.
        await using (var manager = cn.CreateCommand()) { manager.Transaction = tx; manager.CommandText = "SELECT COALESCE(manager,0)=1 FROM pritezo.users WHERE us_no=:user_no AND COALESCE(us_delete,0)=0"; manager.Parameters.Add("user_no", NpgsqlTypes.NpgsqlDbType.Bigint).Value = request.UserNo; if (await manager.ExecuteScalarAsync(ct) is not true) throw new UnauthorizedAccessException("JEWELRY_OPTIONS_MANAGER_REQUIRED"); }
        // The category is replaced wholesale: old rows are deleted, then the list is reinserted.
        // Everything runs in the transaction, so a failure before commit commits nothing.
        await using (var delete = cn.CreateCommand()) { delete.Transaction = tx; delete.CommandText = "DELETE FROM pritezo.jewelry_sale_options WHERE category=:category"; delete.Parameters.Add("category", NpgsqlTypes.NpgsqlDbType.Varchar).Value = request.Category; await delete.ExecuteNonQueryAsync(ct); }
        for (var i = 0; i < options.Count; i++) {
            await using var insert = cn.CreateCommand(); insert.Transaction = tx; insert.CommandText = "INSERT INTO pritezo.jewelry_sale_options(category,option_name,sort_order,is_default) VALUES(:category,:name,:sort,:default)";
            insert.Parameters.Add("category", NpgsqlTypes.NpgsqlDbType.Varchar).Value = request.Category;
            insert.Parameters.Add("name", NpgsqlTypes.NpgsqlDbType.Varchar).Value = options[i].Name;
            // sort_order is the 1-based list position, which ReadAsync orders by.
            insert.Parameters.Add("sort", NpgsqlTypes.NpgsqlDbType.Integer).Value = i + 1;
            insert.Parameters.Add("default", NpgsqlTypes.NpgsqlDbType.Boolean).Value = options[i].IsDefault;
            await insert.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
    }
}
