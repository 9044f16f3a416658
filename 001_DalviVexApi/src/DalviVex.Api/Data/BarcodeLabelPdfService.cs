/*
 * Builds barcode label sheets and lists the server's printers. CreateAsync reads the item and
 * company names, BuildHtml lays one label out as a CSS grid and repeats it Count times, and the
 * shared export service turns the HTML into a PDF. The PDF is saved under a unique name and can
 * optionally be sent to a printer through InvoicePdfService.PrintFileAsync. Code 128 symbols are
 * drawn as SVG by Code128Svg; QR symbols come from QRCoder. Download serves only files that sit
 * directly in the labels folder.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using DalviVex.Api.Contracts;
using Npgsql;
using NpgsqlTypes;
using QRCoder;

namespace DalviVex.Api.Data;

/// <summary>
/// Barcode label sheets (Code 128 or QR, HTML printed to PDF by the browser into Reports:OutputDirectory/labels) and the
/// server's printer queues (CUPS, read with Reports:PrinterListExecutable). A DirectPrint sheet goes to its printer as the invoices do (InvoicePdfService).
/// </summary>
public sealed class BarcodeLabelPdfService(IConfiguration configuration, IHostEnvironment environment, TabularExportService export, InvoicePdfService invoices)
{
    /// <summary>
    /// Indexed by Code 128 symbol value. Code128Svg reads each string as digit widths in units:
    /// even positions are bars, odd positions are spaces.
    /// </summary>
    private static readonly string[] Code128 =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112"
    ];

    /// <summary>
    /// A missing connection string fails when the service is constructed, not at the first label.
    /// </summary>
    private readonly string _connectionString = configuration["PostgreSQL:ConnectionString"] ??
                                                throw new InvalidOperationException("PostgreSQL connection string is missing.");
    /// <summary>
    /// A relative Reports:OutputDirectory is resolved against the content root, and labels go in a
    /// "labels" subfolder of it.
    /// </summary>
    private readonly string _outputDirectory = Path.Combine(Path.GetFullPath(configuration["Reports:OutputDirectory"] ?? "reports", environment.ContentRootPath), "labels");
    private readonly string _printerList = configuration["Reports:PrinterListExecutable"] ?? "lpstat";

    public async Task<BarcodeLabelResponse> CreateAsync(BarcodeLabelRequest request, CancellationToken ct)
    {
        var (itemName, companyName) = await LoadNamesAsync(request.ItemNo, ct);
        // A timestamp plus a GUID keeps names unique when requests arrive in the same second.
        var fileName = $"LABEL-{DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}-{Guid.NewGuid():N}.pdf";
        var pdf = await export.HtmlPdfAsync(BuildHtml(request, itemName, companyName), ct);
        Directory.CreateDirectory(_outputDirectory);
        var path = Path.Combine(_outputDirectory, fileName);
        await File.WriteAllBytesAsync(path, pdf, ct);
        var url = "/api/erp/barcode-labels/" + Uri.EscapeDataString(fileName);
        // No print is attempted unless DirectPrint is set. Errors thrown by PrintFileAsync, such
        // as a missing print engine, reach the caller. The response reports Count as it was
        // requested, while the sheet itself holds at least one label.
        var printed = request.DirectPrint && await invoices.PrintFileAsync(path, request.PrinterName, 1, ct);
        return new BarcodeLabelResponse(fileName, url, url, request.Count, printed, request.PrinterName ?? string.Empty);
    }

    public IResult Download(string fileName)
    {
        // Path.GetFileName drops any directory part, and the equality check then refuses any name
        // that had one. Only files directly inside the labels folder are served; anything else
        // gets 404.
        var path = Path.Combine(_outputDirectory, Path.GetFileName(fileName));
        return Path.GetFileName(fileName) == fileName && File.Exists(path)
            ? Results.File(path, "application/pdf", fileName)
            : Results.NotFound();
    }

    /// <summary>
    /// Both printer-list methods return the same server list.
    /// </summary>
    public Task<IReadOnlyList<string>> GetPrintersAsync(CancellationToken ct) => GetServerPrintersAsync(ct);

    public Task<IReadOnlyList<string>> GetCompactPrintersAsync(CancellationToken ct) => GetServerPrintersAsync(ct);

    public async Task<IReadOnlyList<string>> GetServerPrintersAsync(CancellationToken ct)
    {
        // Runs the configured lister (lpstat by default) with "-e" and reads its standard output.
        var start = new ProcessStartInfo(_printerList, "-e") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start) ?? throw new InvalidOperationException("PRINTER_LIST_NOT_STARTED");
        var output = await process.StandardOutput.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        // Output is split into lines, each line is trimmed, blank lines are dropped and the names
        // are sorted ordinally. The exit code is not checked, so a failing lister yields whatever
        // it printed, possibly an empty list.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Order(StringComparer.Ordinal).ToArray();
    }

    private async Task<(string ItemName, string CompanyName)> LoadNamesAsync(long itemNo, CancellationToken ct)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        // Two scalar subqueries always produce exactly one row. An unknown item or an empty
        // AD_REPORT gives NULL, which becomes "". The company is the AD_REPORT row with the lowest
        // ACT_NO.
        command.CommandText = "SELECT (SELECT COALESCE(IT_NAME,'') FROM ITEMS WHERE IT_NO=:I LIMIT 1),(SELECT COALESCE(RE_ARABIC,'') FROM AD_REPORT ORDER BY ACT_NO LIMIT 1)";
        command.Parameters.Add("I", NpgsqlDbType.Bigint).Value = itemNo;
        await using var reader = await command.ExecuteReaderAsync(ct);
        await reader.ReadAsync(ct);
        return (reader.IsDBNull(0) ? string.Empty : reader.GetString(0), reader.IsDBNull(1) ? string.Empty : reader.GetString(1));
    }

    private static string BuildHtml(BarcodeLabelRequest x, string itemName, string companyName)
    {
        // "0.##" with the invariant culture always writes '.' and drops trailing zeros, for
        // example 40 becomes "40" and 8.75 stays "8.75", so the CSS lengths stay valid.
        static string N(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        static string H(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);
        // Defaults are a 40×25 mm label. The page width defaults to one row of labels, for example
        // 3 columns × 40 mm gives 120 mm. The barcode height defaults to 35% of the label height,
        // for example 25 mm gives 8.75 mm.
        var width = x.LabelWidthMm ?? 40m;
        var height = x.LabelHeightMm ?? 25m;
        var columns = Math.Max(1, x.Columns ?? 1);
        var pageWidth = x.PageWidthMm ?? width * columns;
        var barcodeHeight = x.BarcodeHeightMm ?? height * 0.35m;
        // QR uses error correction level M and 4 pixels per module; any other CodeType falls back
        // to Code 128.
        var code = string.Equals(x.CodeType, "QR", StringComparison.OrdinalIgnoreCase)
            ? new SvgQRCode(new QRCodeGenerator().CreateQrCode(x.Barcode, QRCodeGenerator.ECCLevel.M)).GetGraphic(4)
            : Code128Svg(x.Barcode);
        var label = new StringBuilder("<div class=\"label\">");
        // Every text value is HTML-encoded. The generated SVG is inserted as it is.
        if (x.ShowCompanyName) label.Append($"<div class=\"company\">{H(companyName)}</div>");
        if (x.ShowItemName) label.Append($"<div class=\"name\">{H(itemName)}</div>");
        label.Append($"<div class=\"code\">{code}</div><div class=\"digits\">{H(x.Barcode)}</div>");
        if (x.ShowPrice && x.Price is { } price) label.Append($"<div class=\"price\">{price.ToString("N2", CultureInfo.InvariantCulture)} ر.س</div>");
        if (x.ProductionDate is { } made) label.Append($"<div class=\"date\">إنتاج: {made.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}</div>");
        if (x.ExpiryDate is { } expiry) label.Append($"<div class=\"date\">انتهاء: {expiry.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}</div>");
        label.Append("</div>");
        // Without a page height, each page is one label tall, so every grid row of labels prints
        // on its own page.
        var page = x.PageHeightMm is { } pageHeight ? $"{N(pageWidth)}mm {N(pageHeight)}mm" : $"{N(pageWidth)}mm {N(height)}mm";
        return "<!doctype html><html lang=\"ar\" dir=\"rtl\"><head><meta charset=\"utf-8\"><style>" +
            $"@page{{size:{page};margin:0}}*{{box-sizing:border-box}}html,body{{margin:0;padding:0}}body{{font-family:Tahoma,Arial,sans-serif;color:#000}}" +
            $".sheet{{display:grid;grid-template-columns:repeat({columns},{N(width)}mm);column-gap:{N(x.GapMm ?? 0)}mm}}" +
            $".label{{width:{N(width)}mm;height:{N(height)}mm;padding:1mm;overflow:hidden;text-align:center;break-inside:avoid;display:flex;flex-direction:column;justify-content:flex-start}}" +
            ".company{font-size:7pt;font-weight:700}.name{font-size:7.5pt;font-weight:700;white-space:nowrap;overflow:hidden;flex-shrink:0;line-height:1.4}" +
            $".code{{flex:0 1 {N(barcodeHeight)}mm;min-height:0}}.code svg{{width:100%;height:100%}}.digits{{font-size:7pt;direction:ltr;letter-spacing:.5px}}.price{{font-size:9pt;font-weight:900}}.date{{font-size:6pt}}" +
            "</style></head><body><div class=\"sheet\">" + string.Concat(Enumerable.Repeat(label.ToString(), Math.Max(1, x.Count))) + "</div></body></html>";
    }

    /// <summary>
    /// Uses code set B: the list starts with 104 and each character becomes its code minus 32,
    /// clamped to 0..95, so characters outside that range turn into 0 or 95 instead of failing.
    /// </summary>
    private static string Code128Svg(string text)
    {
        var values = new List<int> { 104 };
        values.AddRange(text.Select(c => Math.Clamp(c - 32, 0, 95)));
        // The checksum is the start value plus each symbol value times its position, modulo 103.
        // For "A": 104 + 1×33 = 137, and 137 % 103 = 34. Then the closing value 106 is appended.
        var checksum = values[0];
        for (var i = 1; i < values.Count; i++) checksum += i * values[i];
        values.Add(checksum % 103);
        values.Add(106);
        var svg = new StringBuilder();
        // x starts at 10 so there is a blank margin of 10 units before the first bar; the viewBox
        // adds another 10 after the last bar.
        var x = 10;
        foreach (var widths in values.Select(v => Code128[v]))
        {
            for (var i = 0; i < widths.Length; i++)
            {
                var w = widths[i] - '0';
                // Only bars are drawn; a space just moves x forward. Each bar is 10 units tall,
                // and preserveAspectRatio="none" stretches the drawing to the .code box.
                if (i % 2 == 0) svg.Append($"<rect x=\"{x}\" y=\"0\" width=\"{w}\" height=\"10\"/>");
                x += w;
            }
        }
        return $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {x + 10} 10\" preserveAspectRatio=\"none\">{svg}</svg>";
    }
}
