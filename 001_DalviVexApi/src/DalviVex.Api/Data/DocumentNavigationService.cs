using Npgsql;

namespace DalviVex.Api.Data;

public sealed class DocumentNavigationService
{
    private readonly string _connectionString;
    /// <summary>
    /// Fails at construction when PostgreSQL:ConnectionString is missing, so GetAsync can assume a
    /// connection string.
    /// </summary>
    public DocumentNavigationService(Microsoft.Extensions.Configuration.IConfiguration configuration) { _connectionString = configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("Database connection string is not configured."); }
    /// <summary>
    /// Returns an anonymous object whose single property no holds the neighbouring document number,
    /// or null when no matching row exists.
    /// </summary>
    public async Task<object> GetAsync(long actorUserNo, string kind, long? currentNo, string direction, CancellationToken ct) {
        // Each invoice kind maps to a pair of TYPE_OP codes; vouchers and journals map to null and
        // use their own tables.
        var types = kind switch { "sales" => new[] { 1, 2 }, "sales-returns" => new[] { 3, 4 }, "purchases" => new[] { 5, 6 }, "purchase-returns" => new[] { 7, 8 }, _ => null as int[] };
        if (types is null && kind is not ("vouchers" or "journals")) throw new InvalidOperationException("DOCUMENT_KIND_INVALID");
        await using var connection = new NpgsqlConnection(_connectionString); await connection.OpenAsync(ct);
        // A missing or deleted user yields no row, so the scalar is null and allUsers becomes
        // false.
        await using var privilege = connection.CreateCommand(); privilege.CommandText = "SELECT COALESCE(MANAGER,0)=1 OR COALESCE(STATE_JARD,0)=1 FROM USERS WHERE US_NO=:U AND COALESCE(US_DELETE,0)=0"; privilege.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = actorUserNo; var allUsers = Convert.ToBoolean(await privilege.ExecuteScalarAsync(ct) ?? false);
        var numberColumn = kind switch { "vouchers" => "S_NO", "journals" => "K_NO", _ => "FS_NO" };
        // The column name comes from the fixed switch above, never from caller text; first and
        // last add no bound.
        var predicate = direction switch { "first" => "", "last" => "", "previous" => $"AND {numberColumn}<:N", "next" => $"AND {numberColumn}>:N", _ => throw new InvalidOperationException("DOCUMENT_DIRECTION_INVALID") };
        // With LIMIT 1, ascending order yields the smallest number above N (or overall),
        // descending the largest below it.
        var ordering = direction is "first" or "next" ? "ASC" : "DESC";
        await using var command = connection.CreateCommand();
        if (kind == "vouchers") command.CommandText = $"SELECT S_NO FROM SANAD WHERE COALESCE(S_DELETE,1)=1 AND S_TYPE IN(1,2) {predicate} ORDER BY S_NO {ordering} LIMIT 1";
        else if (kind == "journals") command.CommandText = $"SELECT K_NO FROM PARENT_KAID WHERE 1=1 {predicate} ORDER BY K_NO {ordering} LIMIT 1";
        else {
            // Unless allUsers, invoices are limited to those whose US_NO, or USER_NO when US_NO is
            // null, equals the actor.
            command.CommandText = $"SELECT FS_NO FROM FWATIR_SALE WHERE COALESCE(F_DELETE,1)=1 AND TYPE_OP=ANY(:T) AND (:ALL OR COALESCE(US_NO,USER_NO)=:U) {predicate} ORDER BY FS_NO {ordering} LIMIT 1";
            // types is non-null here because every other kind was rejected or handled above.
            command.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Integer).Value = types!;
            command.Parameters.Add("ALL", NpgsqlTypes.NpgsqlDbType.Boolean).Value = allUsers;
            command.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = actorUserNo;
        }
        // Without currentNo, previous compares against long.MaxValue and returns the last
        // document, while next compares against 0 and returns the first positive number.
        if (direction is "previous" or "next") command.Parameters.Add("N", NpgsqlTypes.NpgsqlDbType.Bigint).Value = currentNo ?? (direction == "previous" ? long.MaxValue : 0);
        var value = await command.ExecuteScalarAsync(ct); var no = value is null or DBNull ? null : (long?)Convert.ToInt64(value); return new { no };
    }
}
