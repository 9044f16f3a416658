/*
 * Saves tailoring configuration rows. SaveTailoringFieldAsync validates a field definition and
 * upserts it into pritezo.tailoring_fields. SaveSimpleMasterAsync upserts a numbered, named row
 * into the table and columns returned by SimpleMaster(formName). Each call opens its own
 * connection and returns an object built from the normalized input, not one read back from the
 * database.
 */
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway
{
    public async Task<TailoringFieldDefinition> SaveTailoringFieldAsync(
        TailoringFieldSaveRequest request, CancellationToken ct)
    {
        var label = request.LabelAr?.Trim() ?? string.Empty;
        var labelEn = request.LabelEn?.Trim() ?? string.Empty;
        var unit = request.UnitLabel?.Trim();
        // Options are trimmed, blanks are dropped and exact duplicates are removed before they are
        // counted. For example, [" A","A",""] becomes ["A"].
        var options = (request.Options ?? [])
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // A measurement must be a number. A select field needs 1 to 20 options of at most 100
        // characters each. Any other field must have no options.
        if (label.Length is < 1 or > 100 || labelEn.Length > 100 ||
            unit?.Length > 20 ||
            request.Section is not ("measurement" or "specification") ||
            request.ValueType is not ("number" or "text" or "select") ||
            (request.Section == "measurement" && request.ValueType != "number") ||
            (request.ValueType == "select" &&
             (options.Length is < 1 or > 20 || options.Any(x => x.Length > 100))) ||
            (request.ValueType != "select" && options.Length > 0) ||
            request.SortOrder is < 0 or > 10000)
            throw new InvalidOperationException("TAILORING_FIELD_INVALID");
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        // Called with manager: true after validation and before any key lookup or write.
        await RequireTailoringActivityAsync(conn, request.UserNo, manager: true, ct);
        var key = !string.IsNullOrWhiteSpace(request.FieldKey)
            ? request.FieldKey.Trim()
            : "custom_" + Guid.NewGuid().ToString("N")[..16];
        // Both supplied and generated keys must be ASCII letters, digits or underscores, at most
        // 64 characters.
        if (key.Any(x => !char.IsAsciiLetterOrDigit(x) && x != '_') || key.Length > 64)
            throw new InvalidOperationException("TAILORING_FIELD_INVALID");
        // A caller-supplied key only edits an existing field. It must already exist, and its
        // section and value type cannot change. The upsert below never updates those two columns
        // either.
        if (!string.IsNullOrWhiteSpace(request.FieldKey))
        {
            await using var exists = conn.CreateCommand();
            exists.CommandText = "SELECT section,value_type FROM pritezo.tailoring_fields WHERE field_key=:K";
            exists.Parameters.Add("K", NpgsqlDbType.Varchar).Value = key;
            await using var reader = await exists.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct)) throw new InvalidOperationException("TAILORING_FIELD_NOT_FOUND");
            if (reader.GetString(0) != request.Section || reader.GetString(1) != request.ValueType)
                throw new InvalidOperationException("TAILORING_FIELD_TYPE_IMMUTABLE");
        }

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO pritezo.tailoring_fields
  (field_key,label_ar,label_en,section,value_type,unit_label,options,sort_order,active)
VALUES(:K,:AR,:EN,:S,:T,:U,:O,:SORT,:ACTIVE)
ON CONFLICT(field_key) DO UPDATE SET label_ar=EXCLUDED.label_ar,label_en=EXCLUDED.label_en,
  unit_label=EXCLUDED.unit_label,options=EXCLUDED.options,sort_order=EXCLUDED.sort_order,active=EXCLUDED.active
""";
        cmd.Parameters.Add("K", NpgsqlDbType.Varchar).Value = key;
        cmd.Parameters.Add("AR", NpgsqlDbType.Varchar).Value = label;
        // An empty English label falls back to the Arabic one. The returned object repeats the
        // same choice.
        cmd.Parameters.Add("EN", NpgsqlDbType.Varchar).Value =
            labelEn.Length == 0 ? label : labelEn;
        cmd.Parameters.Add("S", NpgsqlDbType.Varchar).Value = request.Section;
        cmd.Parameters.Add("T", NpgsqlDbType.Varchar).Value = request.ValueType;
        cmd.Parameters.Add("U", NpgsqlDbType.Varchar).Value = (object?)unit ?? DBNull.Value;
        // Stored as a JSON array. It is [] for non-select fields.
        cmd.Parameters.Add("O", NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(options);
        cmd.Parameters.Add("SORT", NpgsqlDbType.Integer).Value = request.SortOrder;
        cmd.Parameters.Add("ACTIVE", NpgsqlDbType.Boolean).Value = request.Active;
        await cmd.ExecuteNonQueryAsync(ct);
        return new TailoringFieldDefinition(key, label, labelEn.Length == 0 ? label : labelEn,
            request.Section, request.ValueType, unit, options, request.SortOrder, request.Active);
    }

    public async Task<SimpleMasterRow> SaveSimpleMasterAsync(string formName,
        SimpleMasterSaveRequest x, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(x.Name)) throw new InvalidOperationException("NAME_REQUIRED");
        var (table, no, name, _) = SimpleMaster(formName);
        var isCustomerGroup = formName.Equals("customer_group", StringComparison.OrdinalIgnoreCase);
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        // A null or 0 number means a new row. It gets MAX(number)+1, so an empty table gives 1 and
        // a maximum of 7 gives 8.
        var no2 = x.No ?? 0;
        if (no2 == 0)
        {
            await using var nextNo = conn.CreateCommand();
            nextNo.CommandText = $"SELECT COALESCE(MAX({no}),0)+1 FROM {table}";
            no2 = Convert.ToInt64(await nextNo.ExecuteScalarAsync(ct));
        }
        await using var cmd = conn.CreateCommand();
        // Only customer_group (case-insensitive) also writes DEFAULT_STATE. Otherwise an existing
        // number just has its name replaced.
        cmd.CommandText = $"INSERT INTO {table}({no},{name}{(isCustomerGroup ? ",DEFAULT_STATE" : "")}) VALUES(:N,:NAME{(isCustomerGroup ? ",:D" : "")}) ON CONFLICT ({no}) DO UPDATE SET {name}=EXCLUDED.{name}{(isCustomerGroup ? ",DEFAULT_STATE=EXCLUDED.DEFAULT_STATE" : "")}";
        cmd.Parameters.Add("N", NpgsqlDbType.Bigint).Value = no2;
        cmd.Parameters.Add("NAME", NpgsqlDbType.Varchar).Value = x.Name.Trim();
        if (isCustomerGroup) cmd.Parameters.Add("D", NpgsqlDbType.Integer).Value = x.IsDefault ? 1 : 0;
        await cmd.ExecuteNonQueryAsync(ct);
        // IsDefault is echoed from the request even when it was not stored.
        return new SimpleMasterRow(no2, x.Name.Trim(), x.IsDefault);
    }
}
