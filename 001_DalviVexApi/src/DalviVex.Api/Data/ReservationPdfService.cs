/*
 * Builds Arabic right-to-left HTML pages for a reservation or a warehouse transfer, has
 * TabularExportService print each to PDF, and stores the result at a path fixed by the document
 * number under the configured output folder. The download and WhatsApp methods find the file again
 * at that path, so a download answers not found until a generator has run. Each generator gets the
 * document's user from InvoicePdfService.DocumentUserAsync and reads the document through an
 * IOracleSalesGateway resolved in a scope of its own. It then hands labelled header fields, table
 * rows and a footer to WriteAsync. The send methods reuse a stored non-empty PDF and generate one
 * only when it is missing.
 */
using System.Globalization;
using System.Net;
using System.Text;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

/// <summary>
/// Created is false with a null Document when the gateway finds no reservation; otherwise Document
/// is the API route the stored PDF is downloaded from.
/// </summary>
public sealed record ReservationPdfResult(bool Created, string? Document);

/// <summary>
/// Queued is the count the gateway's queue call returns, or 0 when a stock order of another kind is
/// asked for.
/// </summary>
public sealed record ReservationWhatsAppResult(int Queued);

/// <summary>
/// Reservation, warehouse-transfer and stock-order documents (HTML printed to PDF by the browser into Reports:OutputDirectory),
/// and their hand-off to the WhatsApp outbox.
/// </summary>
public sealed class ReservationPdfService(
    IConfiguration configuration,
    IHostEnvironment environment,
    TabularExportService export,
    IServiceScopeFactory scopes)
{
    /// <summary>
    /// Read once at construction, so a missing setting makes creating the service fail rather than
    /// the first query.
    /// </summary>
    private readonly string _connectionString = configuration["PostgreSQL:ConnectionString"] ??
                                                throw new InvalidOperationException("PostgreSQL connection string is missing.");
    /// <summary>
    /// A relative setting, including the default "reports", is resolved against the content root
    /// rather than the working directory.
    /// </summary>
    private readonly string _outputDirectory = Path.GetFullPath(configuration["Reports:OutputDirectory"] ?? "reports", environment.ContentRootPath);

    /// <summary>
    /// The user number is looked up from the reservation number, not taken from the caller. When
    /// the gateway returns no reservation, nothing is written, so any earlier file at the same path
    /// stays as it was.
    /// </summary>
    public async Task<ReservationPdfResult> GenerateAsync(string companyPath, long reservationNo, CancellationToken ct)
    {
        var userNo = await InvoicePdfService.DocumentUserAsync(_connectionString, reservationNo, ct);
        // The scope, and the gateway taken from it, are disposed when this method returns.
        using var scope = scopes.CreateScope();
        var document = await scope.ServiceProvider.GetRequiredService<IOracleSalesGateway>().GetReservationAsync(userNo, reservationNo, ct);
        if (document is null) return new ReservationPdfResult(false, null);
        // A row holds the 1-based position, name, barcode, quantity with up to three decimals,
        // unit price, tax percent with up to two decimals plus "%", and the line amount. For
        // example, quantity 2.5 at price 4 gives "2.5", "4.00" and "10.00". The amount is quantity
        // times price, without tax.
        var lines = document.Lines.Select((x, i) => new[]
        {
            (i + 1).ToString(CultureInfo.InvariantCulture), x.ItemName ?? "", x.Barcode ?? "", x.Quantity.ToString("0.###", CultureInfo.InvariantCulture),
            N(x.UnitPrice), x.TaxPercent.ToString("0.##", CultureInfo.InvariantCulture) + "%", N(x.Quantity * x.UnitPrice)
        }).ToList();
        // Each warehouse name costs one query, and an unknown warehouse shows its number instead.
        var meta = new[]
        {
            ("رقم الحجز", document.TransferNo.ToString(CultureInfo.InvariantCulture)), ("التاريخ", document.ReservationDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)),
            ("من مخزن", await WarehouseNameAsync(document.SourceWarehouseNo, ct)), ("إلى مخزن", await WarehouseNameAsync(document.TargetWarehouseNo, ct)),
            ("المستخدم", document.UserName ?? "")
        };
        // The footer total sums quantity times unit price over all lines, so like the row amounts
        // it leaves tax out.
        await WriteAsync(ReservationPath(reservationNo), "حجز كميات", meta,
            ["م", "الصنف", "الباركود", "الكمية", "السعر", "الضريبة", "الإجمالي"], lines,
            $"الإجمالي: {N(document.Lines.Sum(x => x.Quantity * x.UnitPrice))}", ct);
        return new ReservationPdfResult(true, $"/api/reservations/{reservationNo}/document.pdf");
    }

    /// <summary>
    /// Reads only from disk: until a generator has written a non-empty file, this answers not
    /// found.
    /// </summary>
    public Task<IResult> DownloadAsync(long reservationNo) => Download(ReservationPath(reservationNo), $"reservation-{reservationNo}.pdf");

    public async Task<ReservationWhatsAppResult> SendWhatsAppAsync(string companyPath, long reservationNo, CancellationToken ct)
    {
        // A stored non-empty PDF is sent as it is; otherwise the reservation is generated first.
        if (Existing(ReservationPath(reservationNo)) is null) await GenerateAsync(companyPath, reservationNo, ct);
        using var scope = scopes.CreateScope();
        var queued = await scope.ServiceProvider.GetRequiredService<IOracleSalesGateway>()
            .QueueReservationWhatsAppAsync(await InvoicePdfService.DocumentUserAsync(_connectionString, reservationNo, ct), reservationNo, ReservationPath(reservationNo), ct);
        return new ReservationWhatsAppResult(queued);
    }

    /// <summary>
    /// Returns true once the file has been written. The stock-order callers use the result only to
    /// decide whether to go on.
    /// </summary>
    public async Task<bool> GenerateTransferAsync(long documentNo, CancellationToken ct)
    {
        var userNo = await InvoicePdfService.DocumentUserAsync(_connectionString, documentNo, ct);
        using var scope = scopes.CreateScope();
        var document = await scope.ServiceProvider.GetRequiredService<IOracleSalesGateway>().GetWarehouseTransferAsync(userNo, documentNo, ct);
        // Rows hold the position, name, barcode, unit, quantity in that unit and quantity in the
        // base unit, both with up to three decimals. The header uses the warehouse names the
        // transfer already carries, so no name lookup runs.
        var lines = document.Lines.Select((x, i) => new[]
        {
            (i + 1).ToString(CultureInfo.InvariantCulture), x.ItemName, x.Barcode, x.UnitName, x.Quantity.ToString("0.###", CultureInfo.InvariantCulture),
            x.BaseQuantity.ToString("0.###", CultureInfo.InvariantCulture)
        }).ToList();
        var meta = new[]
        {
            ("رقم التحويل", document.TransferNo.ToString(CultureInfo.InvariantCulture)), ("التاريخ", document.Date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)),
            ("من مخزن", document.FromWarehouseName), ("إلى مخزن", document.ToWarehouseName), ("ملاحظات", document.Notes ?? "")
        };
        // The footer gives the number of lines, not a quantity total.
        await WriteAsync(TransferPath(documentNo), "تحويل مخزني", meta, ["م", "الصنف", "الباركود", "الوحدة", "الكمية", "الكمية بالوحدة الصغرى"], lines,
            $"عدد الأصناف: {document.Lines.Count}", ct);
        return true;
    }

    public string? GetExistingTransferPath(long documentNo) => Existing(TransferPath(documentNo));

    /// <summary>
    /// The kind comparison is exact and case-sensitive. Because &amp;&amp; short-circuits, any
    /// other kind never reaches the database and gets (false, null).
    /// </summary>
    public async Task<ReservationPdfResult> GenerateStockOrderAsync(string companyPath, string kind, long documentNo, CancellationToken ct) =>
        kind == "warehouse-transfer" && await GenerateTransferAsync(documentNo, ct)
            ? new ReservationPdfResult(true, $"/api/erp/warehouse-transfers/{documentNo}/document.pdf")
            : new ReservationPdfResult(false, null);

    /// <summary>
    /// Any other kind gets an empty path, which File.Exists rejects, so the answer is not found.
    /// </summary>
    public Task<IResult> DownloadStockOrderAsync(string kind, long documentNo) =>
        Download(kind == "warehouse-transfer" ? TransferPath(documentNo) : string.Empty, $"{kind}-{documentNo}.pdf");

    public async Task<ReservationWhatsAppResult> SendStockOrderWhatsAppAsync(string companyPath, string kind, long documentNo, CancellationToken ct)
    {
        // A stored transfer PDF skips generation. Any other kind returns 0 without queuing
        // anything.
        if (kind != "warehouse-transfer" || (GetExistingTransferPath(documentNo) is null && !await GenerateTransferAsync(documentNo, ct)))
            return new ReservationWhatsAppResult(0);
        using var scope = scopes.CreateScope();
        var queued = await scope.ServiceProvider.GetRequiredService<IOracleSalesGateway>()
            .QueueWarehouseTransferWhatsAppAsync(await InvoicePdfService.DocumentUserAsync(_connectionString, documentNo, ct), documentNo, TransferPath(documentNo), ct);
        return new ReservationWhatsAppResult(queued);
    }

    /// <summary>
    /// The path depends only on the number, so generating again overwrites the file. Reservations
    /// and transfers with equal numbers stay apart in separate subfolders.
    /// </summary>
    private string ReservationPath(long no) => Path.Combine(_outputDirectory, "reservations", $"{no}.pdf");
    private string TransferPath(long no) => Path.Combine(_outputDirectory, "transfers", $"{no}.pdf");
    /// <summary>
    /// A zero-length file counts as missing, so it is regenerated rather than served.
    /// </summary>
    private static string? Existing(string path) => File.Exists(path) && new FileInfo(path).Length > 0 ? path : null;
    /// <summary>
    /// Two decimals with invariant group separators: 1234.5 becomes "1,234.50".
    /// </summary>
    private static string N(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);
    /// <summary>
    /// Every value put into the page passes through this; null becomes empty, and characters such
    /// as &lt; and &amp; show as text rather than markup.
    /// </summary>
    private static string H(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);

    /// <summary>
    /// Existence is checked when the request arrives, and the result is returned as an already
    /// completed task.
    /// </summary>
    private static Task<IResult> Download(string path, string fileName) =>
        Task.FromResult(Existing(path) is { } file ? Results.File(file, "application/pdf", fileName) : Results.NotFound());

    /// <summary>
    /// The number goes in as a query parameter; a null result falls back to the number itself.
    /// </summary>
    private async Task<string> WarehouseNameAsync(long warehouseNo, CancellationToken ct) =>
        (await InvoicePdfService.ScalarAsync(_connectionString, "SELECT P_NAME FROM POX WHERE P_NO=:V", warehouseNo, ct))?.ToString() ?? warehouseNo.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The whole page is built in memory and printed before the folder is created and the file
    /// written, so a failed print leaves any earlier file untouched.
    /// </summary>
    private async Task WriteAsync(string path, string title, IEnumerable<(string Label, string Value)> meta, string[] headers,
        IReadOnlyList<string[]> rows, string footer, CancellationToken ct)
    {
        var html = new StringBuilder("<!doctype html><html lang=\"ar\" dir=\"rtl\"><head><meta charset=\"utf-8\"><style>" +
            "@page{size:A4;margin:10mm}*{box-sizing:border-box}body{font-family:Tahoma,Arial,sans-serif;color:#19342b;font-size:12px;margin:0}" +
            ".company{text-align:center;font-size:19px;font-weight:700;border-bottom:3px solid #176b58;padding-bottom:8px}h1{text-align:center;color:#176b58;font-size:21px;margin:12px 0}" +
            ".meta{display:grid;grid-template-columns:1fr 1fr;gap:7px;margin-bottom:14px}.meta div{border:1px solid #cedbd4;border-radius:5px;padding:7px}" +
            "table{width:100%;border-collapse:collapse}th,td{border:1px solid #b9cec4;padding:6px 5px;text-align:center;overflow-wrap:anywhere}th{background:#e5f3ed}tr{break-inside:avoid}" +
            ".footer{margin-top:12px;font-weight:700}.sign{display:flex;justify-content:space-around;margin-top:40px}</style></head><body>");
        // The heading is RE_ARABIC from the first AD_REPORT row by ACT_NO; with no row the heading
        // is empty.
        html.Append($"<div class=\"company\">{H((await InvoicePdfService.ScalarAsync(_connectionString, "SELECT COALESCE(RE_ARABIC,'') FROM AD_REPORT ORDER BY ACT_NO LIMIT 1", null, ct))?.ToString())}</div><h1>{H(title)}</h1><div class=\"meta\">");
        foreach (var (label, value) in meta) html.Append($"<div><b>{H(label)}:</b> {H(value)}</div>");
        html.Append("</div><table><thead><tr>");
        foreach (var header in headers) html.Append($"<th>{H(header)}</th>");
        html.Append("</tr></thead><tbody>");
        // Each row writes as many cells as it has, with no check against the header count.
        foreach (var row in rows) html.Append("<tr>" + string.Concat(row.Select(v => $"<td>{H(v)}</td>")) + "</tr>");
        html.Append($"</tbody></table><div class=\"footer\">{H(footer)}</div><div class=\"sign\"><span>توقيع المسلّم</span><span>توقيع المستلم</span></div></body></html>");
        var pdf = await export.HtmlPdfAsync(html.ToString(), ct);
        // The reservations or transfers subfolder may not exist yet; CreateDirectory does nothing
        // if it does.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, pdf, ct);
    }
}
