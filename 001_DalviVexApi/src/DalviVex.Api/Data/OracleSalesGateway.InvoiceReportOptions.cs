/*
 * Serves invoice print settings: the selectable report layouts, the single stored choice in
 * TYPE_REPORT, and the company logo and invoice watermark images kept as byte columns on
 * AD_REPORT. Each method opens its own connection, runs one or two statements and returns.
 * Watermark calls first add the INVOICE_WATERMARK column if it is missing, so they work on
 * databases created without it, while logo calls expect RE_PIC to exist already.
 */
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Built-in layouts offered to the client, each a report file name plus a display label. Names
    /// are compared case-insensitively against the stored choice, so casing differences here do not
    /// add extra entries.
    /// </summary>
    private static readonly IReadOnlyList<InvoiceReportOption> DefaultInvoiceReportOptions = new[]
    {
        new InvoiceReportOption("Sales_cash.rep", "كاشير 80 ملم — ضريبية مختصرة"),
        new InvoiceReportOption("Sales_cash2.rep", "كاشير 80 ملم — ضريبية بالتفصيل (قبل الضريبة + الضريبة + الشامل)"),
        new InvoiceReportOption("Sales_cash3.rep", "كاشير 80 ملم — ضريبية موسعة"),
        new InvoiceReportOption("sales_cashnovat.rep", "كاشير 80 ملم — بدون ضريبة"),
        new InvoiceReportOption("sales_a4", "A4 — فاتورة ضريبية"),
        new InvoiceReportOption("Sales_a42.rep", "A4 — فاتورة بدون ضريبة"),
        new InvoiceReportOption("sales_cash5.rep", "كاشير 80 ملم — نموذج 5"),
        new InvoiceReportOption("sales_cash6.REP", "كاشير 80 ملم — نموذج 6"),
        new InvoiceReportOption("sales_cash7.rep", "كاشير 80 ملم — نموذج 7"),
    };

    /// <summary>
    /// Keeps only the TYPE_REPORT row with the lowest ctid, so later LIMIT 1 reads see a single
    /// choice. On an empty table the subquery yields NULL, the comparison is never true, and
    /// nothing is deleted.
    /// </summary>
    public async Task NormalizeInvoiceReportSettingsAsync(CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await using var c = cn.CreateCommand();
        c.CommandText = "DELETE FROM TYPE_REPORT WHERE ctid <> (SELECT ctid FROM TYPE_REPORT ORDER BY ctid LIMIT 1)";
        await c.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<InvoiceReportOption>> GetInvoiceReportOptionsAsync(CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // Works on a copy, so inserting the stored name never changes the shared static list.
        var rows = DefaultInvoiceReportOptions.ToList();
        await using var c = cn.CreateCommand();
        c.CommandText = "SELECT TNAME FROM TYPE_REPORT LIMIT 1";
        var selected = (await c.ExecuteScalarAsync(ct))?.ToString();
        // A stored name outside the defaults goes first and is labelled with its own name:
        // "custom.rep" gives ten options with it at index 0, while "SALES_CASH.REP" matches an
        // existing entry and leaves nine. No row or a blank name keeps the defaults unchanged.
        if (!string.IsNullOrWhiteSpace(selected) && !rows.Any(x => x.ReportName.Equals(selected, StringComparison.OrdinalIgnoreCase)))
            rows.Insert(0, new InvoiceReportOption(selected, selected));
        return rows;
    }

    public async Task<byte[]?> GetCompanyLogoAsync(CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await using var c = cn.CreateCommand();
        c.CommandText = "SELECT RE_PIC FROM AD_REPORT LIMIT 1";
        // Returns null when there is no row, when the column holds a database NULL (which is not a
        // byte array), or when the image is empty.
        return await c.ExecuteScalarAsync(ct) is byte[] bytes && bytes.Length > 0 ? bytes : null;
    }

    /// <summary>
    /// Idempotent schema step that runs on the caller's already open connection before each
    /// watermark read or write.
    /// </summary>
    private static async Task EnsureInvoiceWatermarkColumnAsync(NpgsqlConnection cn, CancellationToken ct)
    {
        await using var c = cn.CreateCommand();
        c.CommandText = "ALTER TABLE AD_REPORT ADD COLUMN IF NOT EXISTS INVOICE_WATERMARK BYTEA";
        await c.ExecuteNonQueryAsync(ct);
    }

    public async Task<byte[]?> GetInvoiceWatermarkAsync(CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await EnsureInvoiceWatermarkColumnAsync(cn, ct);
        await using var c = cn.CreateCommand();
        c.CommandText = "SELECT INVOICE_WATERMARK FROM AD_REPORT LIMIT 1";
        return await c.ExecuteScalarAsync(ct) is byte[] bytes && bytes.Length > 0 ? bytes : null;
    }

    public async Task SaveInvoiceWatermarkAsync(byte[] bytes, CancellationToken ct)
    {
        // Accepts 1 byte up to 5 MiB (5,242,880 bytes).
        if (bytes.Length == 0 || bytes.Length > 5 * 1024 * 1024) throw new InvalidOperationException("INVALID_WATERMARK_SIZE");
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await EnsureInvoiceWatermarkColumnAsync(cn, ct);
        await using var c = cn.CreateCommand();
        // There is no WHERE clause, so every AD_REPORT row gets the image; zero affected rows
        // means the table is empty.
        c.CommandText = "UPDATE AD_REPORT SET INVOICE_WATERMARK=:P";
        c.Parameters.Add("P", NpgsqlDbType.Bytea).Value = bytes;
        if (await c.ExecuteNonQueryAsync(ct) == 0) throw new InvalidOperationException("COMPANY_SETTINGS_NOT_FOUND");
    }

    public async Task DeleteInvoiceWatermarkAsync(CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await EnsureInvoiceWatermarkColumnAsync(cn, ct);
        await using var c = cn.CreateCommand();
        c.CommandText = "UPDATE AD_REPORT SET INVOICE_WATERMARK=NULL";
        // Affected rows are not checked, so clearing on an empty table succeeds without error.
        await c.ExecuteNonQueryAsync(ct);
    }

    public async Task SaveCompanyLogoAsync(byte[] bytes, CancellationToken ct)
    {
        // Same size range and empty-table check as the watermark save, but without the column
        // step.
        if (bytes.Length == 0 || bytes.Length > 5 * 1024 * 1024) throw new InvalidOperationException("INVALID_LOGO_SIZE");
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await using var c = cn.CreateCommand();
        c.CommandText = "UPDATE AD_REPORT SET RE_PIC=:P";
        c.Parameters.Add("P", NpgsqlDbType.Bytea).Value = bytes;
        if (await c.ExecuteNonQueryAsync(ct) == 0) throw new InvalidOperationException("COMPANY_SETTINGS_NOT_FOUND");
    }
}
