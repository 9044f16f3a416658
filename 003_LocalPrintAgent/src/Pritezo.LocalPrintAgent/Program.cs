/*
 * Runs a local HTTP agent that prints on the printers installed on this machine and returns
 * ESC/POS bytes for receipts and kitchen tickets without printing them. Each print endpoint checks
 * its required fields and then matches the printer name, ignoring case, against the installed
 * list, answering 400 or 404 before any printing. After that it hands off to LabelPrinter or
 * ReceiptPrinter, or runs SumatraPDF for PDFs. Receipts and kitchen tickets try a raw job first
 * and fall back to GDI printing once per copy. IsAllowedOrigin decides both which browser origins
 * CORS accepts and which hosts a PDF may be downloaded from.
 */
using System.Diagnostics;
using System.Drawing.Printing;
using System.Text.Json;
using System.Drawing;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.Logging.AddConsole();
// Without the environment variable the agent listens only on loopback at port 5094, so other
// machines cannot reach it.
builder.WebHost.UseUrls(Environment.GetEnvironmentVariable("PRITEZO_PRINT_AGENT_URL") ?? "http://127.0.0.1:5094");
// Origins are checked by IsAllowedOrigin on each request, so a change to
// PRITEZO_PRINT_AGENT_ORIGINS takes effect without a restart.
builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.SetIsOriginAllowed(IsAllowedOrigin).AllowAnyHeader().AllowAnyMethod()));
var app = builder.Build();
app.UseCors();
// Every flag and the version here is a constant, not a runtime check, so clients can read which
// features this agent build offers.
app.MapGet("/health", () => Results.Ok(new { status = "ok", version = 33, printPdf = true, printLabel = true, labelPrinter = true, printReceipt = true, rawReceipt = true, printKitchenTicket = true, rawKitchenTicket = true, labelProfiles = new[] { "auto", "tspl", "zpl", "windows" }, gdiToleranceFix = true, explicitMm = true, paperAware = true, rawTest = true, contentRaw = true, diagnostics = true, drawerShare = true, acceptedLengthCheck = true, checkedSocketSend = true, directOpenOnly = true, qrPageHeightFix = true, bottomMarginControls = true, strictMemoryRaw = true, faultTimeouts = true, atomicSpooler = true, taggedSpoolerSend = true, nonBlockingTcp = true, tightGdiComposition = true, qrRenderGuard = true, doorBitmaskFix = true, portSelection = true }));
app.MapGet("/printers", () => Results.Ok(PrinterSettings.InstalledPrinters.Cast<string>().OrderBy(x => x).ToArray()));
// Downloads the PDF, saves it to a temp file and runs SumatraPDF once per copy, waiting for each
// run to exit.
app.MapPost("/print", async (PdfPrintRequest request, IWebHostEnvironment env, CancellationToken ct) =>
{
    if (string.IsNullOrWhiteSpace(request.PdfUrl) || string.IsNullOrWhiteSpace(request.PrinterName)) return Results.BadRequest();
    // The PDF is fetched only from the pages' own origins: loopback or one listed in PRITEZO_PRINT_AGENT_ORIGINS.
    if (!Uri.TryCreate(request.PdfUrl, UriKind.Absolute, out var pdfUri) || pdfUri.Scheme is not ("http" or "https") || !IsAllowedOrigin(pdfUri.GetLeftPart(UriPartial.Authority))) return Results.BadRequest();
    // SumatraPDF.exe must sit in the content root, and the request fails with 500 before any
    // download if it is not there.
    var sumatra = Path.Combine(env.ContentRootPath, "SumatraPDF.exe");
    if (!File.Exists(sumatra)) return Results.Problem("SumatraPDF.exe is missing.");
    // A GUID in the file name keeps concurrent requests from writing the same temp file, and the
    // finally block removes it on every path out of the try.
    var temp = Path.Combine(Path.GetTempPath(), $"pritezo-print-{Guid.NewGuid():N}.pdf");
    try
    {
        // The 60-second timeout and the request's cancellation token both bound the download.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        await File.WriteAllBytesAsync(temp, await http.GetByteArrayAsync(request.PdfUrl, ct), ct);
        // Copies is clamped to 1..1000, so 0 or a negative value still prints once and 5000 prints
        // 1000 times.
        for (var i = 0; i < Math.Clamp(request.Copies, 1, 1000); i++)
        {
            var startInfo = new ProcessStartInfo(sumatra) { UseShellExecute = false, CreateNoWindow = true };
            // Both page sizes must be positive to choose an orientation, and width >= height gives
            // landscape. For example, 297×210 is landscape, 210×210 is landscape and 80×297 is
            // portrait; a missing or zero size is portrait.
            var orientation = request.PageWidthMm is > 0 && request.PageHeightMm is > 0
                ? request.PageWidthMm >= request.PageHeightMm ? "landscape" : "portrait"
                : "portrait";
            // ArgumentList passes each argument separately, so a printer name or temp path with
            // spaces needs no manual quoting.
            foreach (var argument in new[] { "-print-to", request.PrinterName, "-print-settings", $"noscale,{orientation}", "-silent", temp })
                startInfo.ArgumentList.Add(argument);
            // Process.Start returns null when no new process was started, and that case is
            // reported as a failure.
            using var process = Process.Start(startInfo);
            if (process is null) return Results.Problem("Print process failed.");
            await process.WaitForExitAsync(ct);
            // A nonzero exit stops the loop, so copies already handed to the printer stay printed
            // and the rest are skipped.
            if (process.ExitCode != 0) return Results.Problem("PDF printing failed.");
        }
        return Results.Ok(new { ok = true, mode = "pdf", printer = request.PrinterName, copies = request.Copies });
    }
    finally { try { File.Delete(temp); } catch { } }
});
app.MapPost("/print-label", (LabelPrintRequest request) =>
{
    // Any failure from the decode to the print, including bad base64 or an unreadable image, is
    // caught below and returned as a 500 problem with the exception message.
    if (string.IsNullOrWhiteSpace(request.ImageBase64) || string.IsNullOrWhiteSpace(request.PrinterName)) return Results.BadRequest();
    var installed = PrinterSettings.InstalledPrinters.Cast<string>();
    if (!installed.Contains(request.PrinterName, StringComparer.OrdinalIgnoreCase)) return Results.NotFound(new { error = "Printer not found." });
    try
    {
        using var source = new MemoryStream(Convert.FromBase64String(request.ImageBase64));
        // GDI+ needs the source stream open for the life of an Image, so source is disposed last,
        // after image and bitmap.
        using var image = Image.FromStream(source);
        using var bitmap = new Bitmap(image);
        // The returned mode string names the path LabelPrinter took and is echoed back to the
        // caller.
        var mode = LabelPrinter.Print(request, bitmap);
        return Results.Ok(new { ok = true, mode, printer = request.PrinterName, copies = request.Copies });
    }
    catch (Exception exception)
    {
        app.Logger.LogError(exception, "Native label printing failed on {Printer}", request.PrinterName);
        return Results.Problem($"Native label printing failed: {exception.Message}");
    }
});

// Sends LabelPrinter's raw test job without any image, and the response always reports one copy.
app.MapPost("/test-label-raw", (RawLabelTestRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.PrinterName)) return Results.BadRequest();
    var installed = PrinterSettings.InstalledPrinters.Cast<string>();
    if (!installed.Contains(request.PrinterName, StringComparer.OrdinalIgnoreCase)) return Results.NotFound(new { error = "Printer not found." });
    try
    {
        var mode = LabelPrinter.PrintRawTest(request);
        return Results.Ok(new { ok = true, mode, copies = 1, printer = request.PrinterName });
    }
    catch (Exception exception)
    {
        app.Logger.LogError(exception, "RAW label test failed on {Printer}", request.PrinterName);
        return Results.Problem($"RAW label test failed: {exception.Message}");
    }
});
app.MapPost("/print-label-content-raw", (RawLabelContentRequest request) =>
{
    // A barcode is required here as well as a printer, because the raw content label is built from
    // request fields instead of an image.
    if (string.IsNullOrWhiteSpace(request.PrinterName) || string.IsNullOrWhiteSpace(request.Barcode)) return Results.BadRequest();
    var installed = PrinterSettings.InstalledPrinters.Cast<string>();
    if (!installed.Contains(request.PrinterName, StringComparer.OrdinalIgnoreCase)) return Results.NotFound(new { error = "Printer not found." });
    try
    {
        var mode = LabelPrinter.PrintRawContent(request);
        return Results.Ok(new { ok = true, mode, copies = Math.Clamp(request.Copies, 1, 1000), printer = request.PrinterName });
    }
    catch (Exception exception)
    {
        app.Logger.LogError(exception, "RAW content label failed on {Printer}", request.PrinterName);
        return Results.Problem($"RAW content label failed: {exception.Message}");
    }
});

app.MapPost("/print-receipt", (DirectReceiptRequest request) =>
{
    // The stopwatch starts before validation, so the reported duration covers the checks and the
    // print.
    var timing = Stopwatch.StartNew();
    if (string.IsNullOrWhiteSpace(request.PrinterName) || request.Invoice is null) return Results.BadRequest();
    // When HasValidCompanyVat accepts the company VAT, the QR image is mandatory and the request
    // is refused with 400 before anything prints.
    if (ReceiptPrinter.HasValidCompanyVat(request.Invoice.CompanyVat) && string.IsNullOrWhiteSpace(request.Invoice.QrPngBase64)) return Results.BadRequest(new { error = "رمز QR غير جاهز؛ لن تُطبع فاتورة الكاشير بلا رمز." });
    var installed = PrinterSettings.InstalledPrinters.Cast<string>();
    if (!installed.Contains(request.PrinterName, StringComparer.OrdinalIgnoreCase)) return Results.NotFound(new { error = "Printer not found." });
    // The raw attempt runs once. Only the GDI fallback repeats, with Copies clamped to 1..5, so a
    // request for 10 copies prints 5.
    var raw = ReceiptPrinter.TryPrintRaw(request);
    if (!raw) for (var i = 0; i < Math.Clamp(request.Copies, 1, 5); i++) ReceiptPrinter.Print(request);
    timing.Stop();
    app.Logger.LogInformation("Receipt {DocumentNo} printed via {Mode} on {Printer} in {ElapsedMs} ms", request.Invoice.DocumentNo, raw ? "raw-escpos-cropped" : "gdi-fallback", request.PrinterName, timing.ElapsedMilliseconds);
    return Results.Ok(new { ok = true, mode = raw ? "raw-escpos-cropped" : "gdi-fallback", durationMs = timing.ElapsedMilliseconds, printer = request.PrinterName, copies = request.Copies });
});
app.MapPost("/print-kitchen-ticket", (KitchenTicketRequest request) =>
{
    // An empty or missing preparation-line list is refused, since a ticket without lines has
    // nothing to show.
    if (string.IsNullOrWhiteSpace(request.PrinterName) || request.Lines is null || request.Lines.Count == 0) return Results.BadRequest(new { error = "Printer and preparation lines are required." });
    var installed = PrinterSettings.InstalledPrinters.Cast<string>();
    if (!installed.Contains(request.PrinterName, StringComparer.OrdinalIgnoreCase)) return Results.NotFound(new { error = "Printer not found." });
    try
    {
        // Same order as receipts: one raw attempt, then, only if it returns false, up to five GDI
        // copies.
        var raw = ReceiptPrinter.TryPrintKitchenRaw(request);
        if (!raw) for (var i = 0; i < Math.Clamp(request.Copies, 1, 5); i++) ReceiptPrinter.PrintKitchen(request);
        return Results.Ok(new { ok = true, mode = raw ? "raw-escpos-kitchen" : "gdi-kitchen", printer = request.PrinterName, saleNo = request.SaleNo, station = request.StationName });
    }
    catch (Exception exception)
    {
        app.Logger.LogError(exception, "Kitchen ticket {SaleNo}/{Station} failed on {Printer}", request.SaleNo, request.StationName, request.PrinterName);
        return Results.Problem($"Kitchen ticket printing failed: {exception.Message}");
    }
});
// Only renders, so no printer name is required or checked, and the bytes come back as
// application/octet-stream.
app.MapPost("/render-kitchen-ticket", (KitchenTicketRequest request) =>
{
    if (request.Lines is null || request.Lines.Count == 0) return Results.BadRequest(new { error = "Preparation lines are required." });
    return Results.File(ReceiptPrinter.BuildKitchenRaw(request), "application/octet-stream");
});
app.MapPost("/render-receipt", (DirectReceiptRequest request) =>
{
    // Applies the same QR rule as printing, so a rendered receipt never lacks the QR that a
    // printed one would need.
    if (request.Invoice is null || (ReceiptPrinter.HasValidCompanyVat(request.Invoice.CompanyVat) && string.IsNullOrWhiteSpace(request.Invoice.QrPngBase64))) return Results.BadRequest(new { error = "Receipt or required QR is missing." });
    return Results.File(ReceiptPrinter.BuildReceiptRaw(request), "application/octet-stream");
});

app.MapPost("/print-agent-closing", (ClosingPrintRequest request) =>
{
    // Closing is a JsonElement, and a missing or non-object value (for example null or an array)
    // is refused here.
    if (string.IsNullOrWhiteSpace(request.PrinterName) || request.Closing.ValueKind != System.Text.Json.JsonValueKind.Object)
        return Results.BadRequest(new { error = "Printer and closing details are required." });
    var installed = PrinterSettings.InstalledPrinters.Cast<string>();
    if (!installed.Contains(request.PrinterName, StringComparer.OrdinalIgnoreCase))
        return Results.NotFound(new { error = "Printer not found." });

    try
    {
        // There is no GDI fallback for closings: a false result from the raw job is answered with
        // 500.
        if (!ReceiptPrinter.TryPrintClosingRaw(request))
            return Results.Problem("Thermal closing RAW job was not accepted by the printer.");
        return Results.Ok(new { ok = true, mode = "raw-escpos-closing", printer = request.PrinterName, copies = request.Copies });
    }
    catch (Exception exception)
    {
        app.Logger.LogError(exception, "Daily closing RAW print failed on {Printer}", request.PrinterName);
        return Results.Problem($"Daily closing print failed: {exception.Message}");
    }
});
app.Run();

static bool IsAllowedOrigin(string origin)
{
    var allowed = (Environment.GetEnvironmentVariable("PRITEZO_PRINT_AGENT_ORIGINS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (allowed.Contains(origin.TrimEnd('/'), StringComparer.OrdinalIgnoreCase)) return true;
    return Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.IsLoopback;
}

/// <summary>
/// Copies defaults to 1, and the page sizes are used only to choose the print orientation.
/// </summary>
record PdfPrintRequest(string PdfUrl, string PrinterName, int Copies = 1, double? PageWidthMm = null, double? PageHeightMm = null);
