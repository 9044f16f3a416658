using System.Globalization;
using System.Text.Json;
using Npgsql;

namespace DalviVex.Api.Data;

/// <summary>
/// Applies the column filters chosen for an export to the register rows.
/// A missing or empty filter means “not filtered”.
/// </summary>
public static class InvoiceRegisterExportFilter
{
    public static IReadOnlyList<DalviVex.Api.Contracts.InvoiceRegisterRow> Summary(
        IReadOnlyList<DalviVex.Api.Contracts.InvoiceRegisterRow> rows, string? filters)
        => Apply(rows, filters, (row, key) => key switch
        {
            "referenceNo" => row.ReferenceNo,
            "date" => row.Date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture),
            "partyName" => row.PartyName,
            "taxNumber" => row.TaxNumber,
            _ => null,
        });

    public static IReadOnlyList<DalviVex.Api.Contracts.InvoiceRegisterDetailRow> Detail(
        IReadOnlyList<DalviVex.Api.Contracts.InvoiceRegisterDetailRow> rows, string? filters)
        => Apply(rows, filters, (row, key) => key switch
        {
            "referenceNo" => row.ReferenceNo,
            "date" => row.Date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture),
            "barcode" => row.Barcode,
            "itemName" => row.ItemName,
            "partyName" => row.PartyName,
            "userName" => row.UserName,
            "taxPercent" => row.TaxPercent?.ToString(CultureInfo.InvariantCulture),
            _ => null,
        });

    private static IReadOnlyList<T> Apply<T>(
        IReadOnlyList<T> rows, string? filters, Func<T, string, string?> value)
    {
        if (string.IsNullOrWhiteSpace(filters))
        {
            return rows;
        }

        // Malformed JSON, or a value that is not a string, makes the deserializer throw rather
        // than leaving the rows unfiltered.
        var selected = JsonSerializer.Deserialize<Dictionary<string, string>>(filters);
        if (selected is null || selected.Count == 0)
        {
            return rows;
        }

        // Every non-empty filter must match, so a non-empty value under a key the selector maps to
        // null excludes every row; text matches are exact and case-sensitive.
        return rows
            .Where(row => selected.All(pair => string.IsNullOrEmpty(pair.Value)
                || string.Equals(value(row, pair.Key), pair.Value, StringComparison.Ordinal) ||
                   // the tax percent filter also matches by numeric value, so 7 and 7.00 agree
                   (pair.Key == "taxPercent"
                    && decimal.TryParse(value(row, pair.Key), System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out var cell)
                    && decimal.TryParse(pair.Value, System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out var chosen)
                    && cell == chosen)))
            .ToList();
    }
}

/// <summary>
/// Reads a numeric register value stored as text. NULL reads as zero; a value that
/// does not parse is read back as NULL and noted instead of crashing the report.
/// Money values are rounded to cents.
/// </summary>
internal static class InvoiceRegisterNumeric
{
    internal static decimal? Read(NpgsqlDataReader reader, int index, string field,
        List<string> issues, bool money = false)
    {
        // NULL yields zero rather than null, because null is kept to mean a value that failed to
        // parse.
        if (reader.IsDBNull(index)) return 0m;
        var text = reader.GetString(index);
        // Float accepts exponents but not thousands separators: "1e3" reads as 1000, while "1,000"
        // fails.
        if (!decimal.TryParse(text, System.Globalization.NumberStyles.Float,
            CultureInfo.InvariantCulture, out var value))
        {
            issues.Add(field);
            return null;
        }
        // Math.Round defaults to banker's rounding, so 2.345 becomes 2.34 while 2.355 becomes
        // 2.36.
        return money ? Math.Round(value, 2) : value;
    }

    /// <summary>
    /// Distinct lists a field once however often it failed; with no issues the result is null.
    /// </summary>
    internal static string? Issue(List<string> issues, long invoiceNo) => issues.Count == 0 ? null
        : $"الفاتورة {invoiceNo}: قيمة رقمية خارج النطاق في {string.Join("، ", issues.Distinct())} / " +
          $"Invoice {invoiceNo}: numeric value out of range ({string.Join(", ", issues.Distinct())})";
}
