/*
 * Renders sale, cashier, purchase, purchase-return and purchase-custody documents as HTML, turns
 * them into PDF through TabularExportService and stores them in one folder per document kind under
 * the output directory. Sale data comes straight from PostgreSQL (LoadCashierDataAsync). Purchase
 * data comes from IOracleSalesGateway. A4 sale invoices are then packaged by PdfA3InvoiceService.
 * The Generate methods reuse a non-empty file on disk unless told to rebuild it, and the Download
 * and Print methods then serve or print that path. Printing starts the silent PDF printer once per
 * copy.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using DalviVex.Api.Contracts;
using DalviVex.Api.Services;
using DalviVex.Api.Zatca;
using Npgsql;
using NpgsqlTypes;
using QRCoder;

namespace DalviVex.Api.Data;

/// <summary>
/// UnitPrice includes tax. Total is Quantity × UnitPrice rounded to 2 places, both set by
/// LoadCashierDataAsync.
/// </summary>
public sealed record CashierInvoiceLine(long ItemNo, string Barcode, string ItemName, decimal Quantity, decimal UnitPrice, decimal TaxPercent, decimal Total);

/// <summary>
/// The first query fills the header; Lines, IsTailoring, TailoringDeliveryDate and TailoringDeposit
/// are replaced afterwards with "with". TailoringLines stays empty here.
/// </summary>
public sealed record CashierInvoiceData(
    long SaleNo, DateTime Date, string Time, string CustomerName, string CustomerVat, string Mobile,
    decimal NetAmount, decimal TaxAmount, decimal Discount, int TypeOp,
    string CompanyName, string CompanyVat, string CompanyCommercialRegister, string CompanyBillNote, string WarehouseReceiptNote,
    string CompanyAddress, byte[]? CompanyLogo, string DocumentNo, string UserName,
    decimal CashPaid, decimal CashReceived, decimal NetworkPaid, long? RestaurantOrderNo, string? RestaurantOrderType,
    string InvoiceNote, string BusinessActivity, string QrBase64, IReadOnlyList<CashierInvoiceLine> Lines,
    bool IsTailoring, DateTime? TailoringDeliveryDate, decimal TailoringDeposit, IReadOnlyList<object> TailoringLines);

// A printer the cashier document goes to, and who the print is for (Binding).
public sealed record InvoicePrintBinding(long UserNo, string? TriggeredBy);
/// <summary>
/// PrintCashierAsync prints to PrinterName and uses nothing else from a candidate.
/// </summary>
public sealed record InvoicePrintCandidate(long Id, string PrinterName, InvoicePrintBinding Binding);

// The cashier receipt model of a sale (null when there is no such sale).
public sealed record CashierTransaction(object? Payload);

/// <summary>
/// Sale invoices (A4 and cashier), purchase, purchase-return and purchase-custody documents: HTML printed to PDF by the browser
/// into Reports:OutputDirectory; printed silently by Reports:SilentPdfPrinterExecutable (SumatraPDF's arguments).
/// </summary>
public sealed class InvoicePdfService(
    IConfiguration configuration,
    IHostEnvironment environment,
    TabularExportService export,
    PdfA3InvoiceService pdfA3,
    IServiceScopeFactory scopes,
    ILogger<InvoicePdfService> logger)
{
    private readonly string _connectionString = configuration["PostgreSQL:ConnectionString"] ??
                                                throw new InvalidOperationException("PostgreSQL connection string is missing.");
    /// <summary>
    /// A relative Reports:OutputDirectory is resolved against the content root.
    /// </summary>
    private readonly string _outputDirectory = Path.GetFullPath(configuration["Reports:OutputDirectory"] ?? "reports", environment.ContentRootPath);
    /// <summary>
    /// This stylesheet is inlined into the A4 and cashier pages, where the grand total uses the
    /// "sar" class. The purchase pages do not include it.
    /// </summary>
    private readonly string _riyalCss = ReportFontAssets.SaudiRiyalCss(environment.ContentRootPath);
    /// <summary>
    /// The default is Tools/SumatraPDF.exe under the content root. PrintFileAsync checks that the
    /// file exists on every call.
    /// </summary>
    private readonly string _silentPrinterPath = Path.GetFullPath(configuration["Reports:SilentPdfPrinterExecutable"] ?? Path.Combine("Tools", "SumatraPDF.exe"), environment.ContentRootPath);

    // print: the copy that is printed or sent is the same A4 file.
    public string? GetExistingPath(long saleNo, bool print = false, string layout = "a4") => Existing(SalePath(saleNo, layout));

    /// <summary>
    /// layout changes only the file name; the page is always built by BuildSaleHtml. The result is
    /// false only when the sale is not found. After writing, the same file is packaged by
    /// PdfA3InvoiceService.
    /// </summary>
    public async Task<bool> GenerateAsync(long saleNo, CancellationToken ct, bool regenerate = false, string layout = "a4", bool print = false)
    {
        if (!regenerate && GetExistingPath(saleNo, print, layout) is not null) return true;
        var sale = await LoadCashierDataAsync(saleNo, ct);
        if (sale is null) return false;
        var path = SalePath(saleNo, layout);
        await WriteAsync(path, BuildSaleHtml(sale), ct);
        await pdfA3.PackageAsync(saleNo, path, ct);
        return true;
    }

    public async Task<bool> GenerateCashierAsync(long saleNo, CancellationToken ct, string? paperWidth = null, bool replacement = false, bool regenerate = false)
    {
        // An existing cashier file is reused whatever paperWidth is asked for; replacement or
        // regenerate is needed to rebuild it at a new width.
        if (!regenerate && !replacement && Existing(CashierPath(saleNo)) is not null) return true;
        var sale = await LoadCashierDataAsync(saleNo, ct);
        if (sale is null) return false;
        await WriteAsync(CashierPath(saleNo), BuildCashierHtml(sale, paperWidth ?? "80mm"), ct);
        return true;
    }

    // wake: the ZATCA worker is woken to report the sale whose receipt is asked for.
    public async Task<IResult> DownloadCashierAsync(long saleNo, bool replacement, CancellationToken ct, ZatcaWakeSignal wake)
    {
        wake.Pulse();
        return await GenerateCashierAsync(saleNo, ct, replacement: replacement)
            ? Results.File(CashierPath(saleNo), "application/pdf", $"cashier-{saleNo}.pdf")
            : Results.NotFound(new { message = "SALE_NOT_FOUND" });
    }

    // The A4 invoice, printed to the request's printer.
    public async Task<IResult> PrintAsync(long saleNo, CashierPrintRequest? request, CancellationToken ct)
    {
        // GenerateAsync returned true, so the A4 file was just written or already existed, which
        // is what the "!" on GetExistingPath relies on.
        if (!await GenerateAsync(saleNo, ct, print: true)) return Results.NotFound(new { message = "SALE_NOT_FOUND" });
        // Copies default to 1. Without DirectPrint the response reports printed = false but still
        // returns the download link.
        var copies = request?.Copies ?? 1;
        var printed = request is { DirectPrint: true } && await PrintFileAsync(GetExistingPath(saleNo, true)!, request.PrinterName, copies, ct);
        return Results.Ok(new CashierPrintResponse($"/api/sales/{saleNo}/invoice.pdf", printed, request?.PrinterName ?? string.Empty, copies));
    }

    // The cashier receipt, printed copies times to each printer the caller allows for the sale; a refusal of the caller is returned as is.
    public async Task<IResult> PrintCashierAsync(long saleNo, bool replacement, CancellationToken ct, ZatcaWakeSignal wake,
        Func<long, Task<(IResult? Failure, IReadOnlyList<InvoicePrintCandidate> Candidates)>> candidates, int copies = 1)
    {
        wake.Pulse();
        // The caller's printer check runs before any file work, so a refusal returns without
        // generating anything.
        var (failure, printers) = await candidates(saleNo);
        if (failure is not null) return failure;
        if (!await GenerateCashierAsync(saleNo, ct, replacement: replacement)) return Results.NotFound(new { message = "SALE_NOT_FOUND" });
        // With no printers, printed stays false. "&=" always evaluates its right side, so every
        // printer is still tried after one fails. The reported count is printers × copies, for
        // example 2 printers × 3 copies = 6, even if some prints failed.
        var printed = printers.Count > 0;
        foreach (var printer in printers) printed &= await PrintFileAsync(CashierPath(saleNo), printer.PrinterName, copies, ct);
        return Results.Ok(new CashierPrintResponse($"/api/sales/{saleNo}/cashier.pdf", printed, string.Join(", ", printers.Select(x => x.PrinterName)), printers.Count * copies));
    }

    // A further copy of the cashier receipt: once a copy was asked for (RecordPrintCopyAttemptAsync), only with the user's reprint confirmation.
    public async Task<IResult> DownloadCashierPrintCopyAsync(long saleNo, bool confirmed, CancellationToken ct)
    {
        // Any earlier recorded attempt, such as two rows, makes an unconfirmed request return 409
        // with Attempts = 2. This method records nothing itself.
        var attempts = Convert.ToInt32(await ScalarAsync(_connectionString, "SELECT COUNT(*) FROM SALE_PRINT_COPIES WHERE SALE_NO=:V", saleNo, ct));
        if (attempts > 0 && !confirmed) return Results.Conflict(new { message = "INVOICE_REPRINT_CONFIRMATION_REQUIRED", Attempts = attempts });
        return await GenerateCashierAsync(saleNo, ct)
            ? Results.File(CashierPath(saleNo), "application/pdf", $"cashier-{saleNo}.pdf")
            : Results.NotFound(new { message = "SALE_NOT_FOUND" });
    }

    public async Task<IResult> RecordPrintCopyAttemptAsync(long saleNo, CancellationToken ct)
    {
        // A cached cashier file is enough to count the sale as existing; otherwise the sale is
        // loaded to confirm it exists.
        if (Existing(CashierPath(saleNo)) is null && await LoadCashierDataAsync(saleNo, ct) is null) return Results.NotFound(new { message = "SALE_NOT_FOUND" });
        // In PostgreSQL the main query of a data-modifying WITH sees the table as it was before
        // the insert, so COUNT(*) misses the new row and +1 adds it back. With two earlier rows
        // this returns 3.
        var attempts = Convert.ToInt32(await ScalarAsync(_connectionString,
            "WITH I AS (INSERT INTO SALE_PRINT_COPIES(SALE_NO) VALUES(:V)) SELECT COUNT(*)+1 FROM SALE_PRINT_COPIES WHERE SALE_NO=:V", saleNo, ct));
        return Results.Ok(new { SaleNo = saleNo, Attempts = attempts });
    }

    // The receipt model the local print agent prints; replacement makes the cashier document anew first.
    public async Task<CashierTransaction> GetCashierTransactionAsync(long saleNo, bool replacement, CancellationToken ct, ZatcaWakeSignal wake)
    {
        wake.Pulse();
        // When replacement is asked for and the sale is missing, the payload is null. Without
        // replacement, the model is built whatever is on disk.
        if (replacement && !await GenerateCashierAsync(saleNo, ct, replacement: true)) return new CashierTransaction(null);
        // The platform and gateway services are taken from a new scope that is disposed when this
        // method returns.
        using var scope = scopes.CreateScope();
        return new CashierTransaction(await Program.BuildCashierPrintModelAsync(saleNo, this,
            scope.ServiceProvider.GetRequiredService<PlatformIntegrationService>(), scope.ServiceProvider.GetRequiredService<IOracleSalesGateway>(), true, ct));
    }

    /// <summary>
    /// Serves only an A4 file that already exists; it never generates one.
    /// </summary>
    public Task<IResult> DownloadAsync(long saleNo, CancellationToken ct) =>
        Task.FromResult(GetExistingPath(saleNo) is { } path ? Results.File(path, "application/pdf", $"invoice-{saleNo}.pdf") : Results.NotFound());

    /// <summary>
    /// Always rebuilds, even when a file exists.
    /// </summary>
    public async Task<IResult> GenerateSaleAsync(long saleNo, CancellationToken ct) =>
        await GenerateAsync(saleNo, ct, regenerate: true)
            ? Results.Ok(new { Created = true, Document = $"/api/sales/{saleNo}/invoice.pdf" })
            : Results.NotFound(new { message = "SALE_NOT_FOUND" });

    public async Task<IResult> DownloadOrGenerateSaleAsync(long saleNo, CancellationToken ct) =>
        await GenerateAsync(saleNo, ct) ? await DownloadAsync(saleNo, ct) : Results.NotFound(new { message = "SALE_NOT_FOUND" });

    /// <summary>
    /// Reports only whether the A4 and cashier files are on disk and not empty.
    /// </summary>
    public object GetArtifactStatus(long saleNo) =>
        new { SaleNo = saleNo, Invoice = GetExistingPath(saleNo) is not null, Cashier = Existing(CashierPath(saleNo)) is not null };

    public async Task<IResult> ResendSaleWhatsAppAsync(long saleNo, long userNo, IOracleSalesGateway gateway, CancellationToken ct)
    {
        if (!await GenerateAsync(saleNo, ct)) return Results.NotFound(new { message = "SALE_NOT_FOUND" });
        // The A4 file just ensured by GenerateAsync is the one queued for sending.
        var queued = await gateway.QueueSaleWhatsAppAsync(userNo, saleNo, GetExistingPath(saleNo)!, ct);
        return Results.Ok(new { Queued = queued });
    }

    public async Task<IResult> GeneratePurchaseAsync(long purchaseNo, bool? includeItemBarcode, IOracleSalesGateway gateway, CancellationToken ct)
    {
        // Purchase documents are rebuilt on every call, with no cached-file check. The user number
        // passed to the gateway comes from DocumentUserAsync.
        var document = await gateway.GetPurchaseAsync(purchaseNo, await DocumentUserAsync(_connectionString, purchaseNo, ct), ct);
        if (document is null) return Results.NotFound(new { message = "PURCHASE_NOT_FOUND" });
        // Prices are always shown here and barcodes only when asked for. The supplier name is
        // looked up by PartyNameAsync.
        await WriteAsync(DocumentPath("purchases", purchaseNo), await PurchaseHtmlAsync("فاتورة مشتريات", document.ReferenceNo, document.Date,
            await PartyNameAsync(document.SupplierNo, ct), document.Notes, document.Lines, includeItemBarcode ?? false, true, ct), ct);
        return Results.Ok(new { Created = true, Document = $"/api/purchases/{purchaseNo}/invoice.pdf" });
    }

    public Task<IResult> DownloadPurchaseAsync(long purchaseNo, CancellationToken ct) => Download("purchases", purchaseNo, "purchase");

    /// <summary>
    /// Returns the file path instead of an HTTP result. Every failure, including a gateway error,
    /// is logged and becomes null.
    /// </summary>
    public async Task<string?> GeneratePurchaseCustodyAsync(long purchaseNo, CancellationToken ct)
    {
        try
        {
            using var scope = scopes.CreateScope();
            var gateway = scope.ServiceProvider.GetRequiredService<IOracleSalesGateway>();
            var document = await gateway.GetPurchaseAsync(purchaseNo, await DocumentUserAsync(_connectionString, purchaseNo, ct), ct);
            if (document is null) return null;
            var path = DocumentPath("purchase-custody", purchaseNo);
            // The custody document shows barcodes and no prices, so PurchaseHtmlAsync prints
            // signature lines in place of totals.
            await WriteAsync(path, await PurchaseHtmlAsync("سند استلام بضاعة (عهدة مشتريات)", document.ReferenceNo, document.Date,
                await PartyNameAsync(document.SupplierNo, ct), document.Notes, document.Lines, true, false, ct), ct);
            return path;
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Failed to create purchase custody PDF {PurchaseNo}", purchaseNo);
            return null;
        }
    }

    public async Task<IResult> GeneratePurchaseReturnAsync(long returnNo, CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var gateway = scope.ServiceProvider.GetRequiredService<IOracleSalesGateway>();
        // Unlike purchases, the supplier name comes from the return document itself, and barcodes
        // are never shown.
        var document = await gateway.GetPurchaseReturnAsync(returnNo, await DocumentUserAsync(_connectionString, returnNo, ct), ct);
        if (document is null) return Results.NotFound(new { message = "PURCHASE_RETURN_NOT_FOUND" });
        await WriteAsync(DocumentPath("purchase-returns", returnNo), await PurchaseHtmlAsync("فاتورة مرتجع مشتريات", document.ReferenceNo, document.Date,
            document.SupplierName, document.Notes, document.Lines, false, true, ct), ct);
        return Results.Ok(new { Created = true, Document = $"/api/purchases/returns/{returnNo}/invoice.pdf" });
    }

    public Task<IResult> DownloadPurchaseReturnAsync(long returnNo, CancellationToken ct) => Download("purchase-returns", returnNo, "purchase-return");

    public async Task<CashierInvoiceData?> LoadCashierDataAsync(long saleNo, CancellationToken ct)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(ct);
        CashierInvoiceData? sale;
        await using (var command = connection.CreateCommand())
        {
            // A sale counts only if TYPE_OP is 1–4 and F_DELETE is 1 or NULL. Company details come
            // from the AD_REPORT row with the lowest ACT_NO. The document number is P_NO or, if
            // that is missing, FS_NO as text. The user name is U_NAME, then US_NAME.
            command.CommandText = """
            SELECT F.FS_NO,F.FS_DATE,COALESCE(F.TIME,''),COALESCE(F.CUST_NAME,''),COALESCE(F.VATID,''),COALESCE(F.MOBILNO,''),
                   COALESCE(F.AMOUNT,0),COALESCE(F.NETTAX,0),COALESCE(F.DISCOUNT,0),F.TYPE_OP,
                   COALESCE(A.RE_ARABIC,''),COALESCE(A.VAT_NO,''),COALESCE(A.SEJEL_CO,''),COALESCE(A.H_BILL,''),COALESCE(P.NOTE,''),
                   CONCAT_WS(' ',NULLIF(A.CITY,''),NULLIF(A.ZONE,''),NULLIF(A.STREAT,''),NULLIF(A.BUILDING,''),NULLIF(A.POSTAL,'')),A.RE_PIC,
                   COALESCE(F.P_NO,TO_CHAR(F.FS_NO)),COALESCE(U.U_NAME,COALESCE(U.US_NAME,'')),
                   COALESCE(F.PAYCASH,0),COALESCE(F.PAY_REAL,0),COALESCE(F.NETWORK,0),F.RESTAURANT_ORDER_NO,F.RESTAURANT_ORDER_TYPE,
                   COALESCE(F.NOTES,''),COALESCE(F.BUSINESS_ACTIVITY,''),COALESCE(F.QRDECODE,'')
              FROM FWATIR_SALE F
              LEFT JOIN USERS U ON U.US_NO=F.US_NO
              LEFT JOIN POX P ON P.P_NO=F.F_POX
              LEFT JOIN AD_REPORT A ON A.ACT_NO=(SELECT MIN(R.ACT_NO) FROM AD_REPORT R)
             WHERE F.FS_NO=:F AND F.TYPE_OP IN(1,2,3,4) AND COALESCE(F.F_DELETE,1)=1
             LIMIT 1
            """;
            command.Parameters.Add("F", NpgsqlDbType.Bigint).Value = saleNo;
            await using var r = await command.ExecuteReaderAsync(ct);
            if (!await r.ReadAsync(ct)) return null;
            // DBNull.ToString() is empty, so S gives "" for NULL columns. D would throw on NULL,
            // which is why every column read with D is wrapped in COALESCE.
            string S(int i) => r.GetValue(i).ToString() ?? string.Empty;
            decimal D(int i) => Convert.ToDecimal(r.GetValue(i), CultureInfo.InvariantCulture);
            sale = new CashierInvoiceData(Convert.ToInt64(r.GetValue(0)), Convert.ToDateTime(r.GetValue(1)), S(2), S(3), S(4), S(5),
                D(6), D(7), D(8), Convert.ToInt32(r.GetValue(9)), S(10), S(11), S(12), S(13), S(14), S(15),
                r.IsDBNull(16) ? null : (byte[])r.GetValue(16), S(17), S(18), D(19), D(20), D(21),
                r.IsDBNull(22) ? null : Convert.ToInt64(r.GetValue(22)), r.IsDBNull(23) ? null : S(23), S(24), S(25), S(26),
                [], false, null, 0, []);
        }
        var lines = new List<CashierInvoiceLine>();
        await using (var command = connection.CreateCommand())
        {
            // The unit price adds tax to the pre-tax cost and scales it by TOTAL/ADAD, which is
            // taken as 1 when ADAD is 0 or TOTAL is NULL. For example, cost 10, tax 15%, ADAD 2
            // and TOTAL 2 give 11.50; TOTAL 3 would give 17.25.
            command.CommandText = """
            SELECT D.IT_NO,COALESCE(D.BARCODE,''),COALESCE(D.IT_NAME,''),COALESCE(D.ADAD,0),
                   ROUND(COALESCE(D.COST_BEFOR,0)*(100+COALESCE(D.TEXPERCENT,0))/100*(CASE WHEN COALESCE(D.ADAD,0)=0 THEN 1 ELSE COALESCE(D.TOTAL,D.ADAD)/D.ADAD END),2),
                   COALESCE(D.TEXPERCENT,0)
              FROM TAFASIL_SALE D WHERE D.FS_NO=:F ORDER BY COALESCE(D.M,0),D.IT_NO
            """;
            command.Parameters.Add("F", NpgsqlDbType.Bigint).Value = saleNo;
            await using var r = await command.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var quantity = Convert.ToDecimal(r.GetValue(3));
                var price = Convert.ToDecimal(r.GetValue(4));
                // Line total = quantity × rounded unit price, rounded again, for example 2 × 11.50
                // = 23.00.
                lines.Add(new CashierInvoiceLine(Convert.ToInt64(r.GetValue(0)), r.GetString(1), r.GetString(2), quantity, price,
                    Convert.ToDecimal(r.GetValue(5)), Math.Round(quantity * price, 2)));
            }
        }
        DateTime? deliveryDate = null;
        decimal deposit = 0;
        await using (var command = connection.CreateCommand())
        {
            // to_regclass returns NULL for a missing table, so databases without the tailoring
            // table skip the lookup instead of failing.
            command.CommandText = "SELECT to_regclass('pritezo.tailoring_sale_orders') IS NOT NULL";
            if ((bool)(await command.ExecuteScalarAsync(ct) ?? false))
            {
                // The same command is reused, so the parameter is added only after the existence
                // check, which takes none.
                command.CommandText = "SELECT delivery_date,deposit_amount FROM pritezo.tailoring_sale_orders WHERE sale_no=:S";
                command.Parameters.Add("S", NpgsqlDbType.Bigint).Value = saleNo;
                await using var r = await command.ExecuteReaderAsync(ct);
                // Only the first order row is read. The sale counts as tailoring only when that
                // row has a delivery date; the deposit stays 0 otherwise.
                if (await r.ReadAsync(ct))
                {
                    deliveryDate = r.IsDBNull(0) ? null : r.GetDateTime(0);
                    deposit = r.IsDBNull(1) ? 0 : Convert.ToDecimal(r.GetValue(1));
                }
            }
        }
        return sale with { Lines = lines, IsTailoring = deliveryDate is not null, TailoringDeliveryDate = deliveryDate, TailoringDeposit = deposit };
    }

    /// <summary>
    /// Draws the stored QR text as a QR image and returns it as base64 PNG (level M, 6 pixels per
    /// module). Blank input returns null, and the page then shows no QR.
    /// </summary>
    public static string? BuildQrPngBase64(string? qrBase64)
    {
        if (string.IsNullOrWhiteSpace(qrBase64)) return null;
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(qrBase64, QRCodeGenerator.ECCLevel.M);
        return Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(6));
    }

    private string SalePath(long saleNo, string layout) => Path.Combine(_outputDirectory, "sales", $"{saleNo}-{layout}.pdf");
    private string CashierPath(long saleNo) => Path.Combine(_outputDirectory, "cashier", $"{saleNo}.pdf");
    private string DocumentPath(string folder, long no) => Path.Combine(_outputDirectory, folder, $"{no}.pdf");
    /// <summary>
    /// A zero-length file counts as absent, so the Generate methods that check the cache build it
    /// again.
    /// </summary>
    private static string? Existing(string path) => File.Exists(path) && new FileInfo(path).Length > 0 ? path : null;

    private Task<IResult> Download(string folder, long no, string name) =>
        Task.FromResult(Existing(DocumentPath(folder, no)) is { } path ? Results.File(path, "application/pdf", $"{name}-{no}.pdf") : Results.NotFound());

    /// <summary>
    /// A missing engine throws instead of returning false. Copies are printed one process at a
    /// time, and the first non-zero exit code stops and returns false. With copies of 0 or less,
    /// nothing is printed and the result is true.
    /// </summary>
    internal async Task<bool> PrintFileAsync(string path, string printerName, int copies, CancellationToken ct)
    {
        if (!File.Exists(_silentPrinterPath)) throw new InvalidOperationException("SILENT_PRINT_ENGINE_NOT_FOUND");
        for (var i = 0; i < copies; i++)
        {
            var psi = new ProcessStartInfo { FileName = _silentPrinterPath, UseShellExecute = false, CreateNoWindow = true };
            // ArgumentList passes each value as a separate argument, so printer names with spaces
            // reach the printer as one argument.
            foreach (var argument in new[] { "-print-to", printerName.Trim(), "-print-settings", "noscale,portrait", "-silent", path }) psi.ArgumentList.Add(argument);
            using var process = Process.Start(psi) ?? throw new InvalidOperationException("PRINT_PROCESS_NOT_STARTED");
            await process.WaitForExitAsync(ct);
            if (process.ExitCode != 0) return false;
        }
        return true;
    }

    private async Task WriteAsync(string path, string html, CancellationToken ct)
    {
        // The PDF is rendered before anything is written, so a failed render leaves any earlier
        // file in place.
        var pdf = await export.HtmlPdfAsync(html, ct);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, pdf, ct);
    }

    internal static async Task<object?> ScalarAsync(string connectionString, string sql, long? value, CancellationToken ct)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // :V is bound only when a value is given; SQL with no parameter passes null.
        if (value is { } v) command.Parameters.Add("V", NpgsqlDbType.Bigint).Value = v;
        return await command.ExecuteScalarAsync(ct);
    }

    /// <summary>
    /// US_NO is preferred over USER_NO. A missing row makes ExecuteScalar return null, which
    /// becomes 0.
    /// </summary>
    internal static async Task<long> DocumentUserAsync(string connectionString, long documentNo, CancellationToken ct) =>
        Convert.ToInt64(await ScalarAsync(connectionString, "SELECT COALESCE(US_NO,USER_NO,0) FROM FWATIR_SALE WHERE FS_NO=:V", documentNo, ct) ?? 0L);

    private async Task<(string Name, string Vat, string Register, string Address)> CompanyAsync(CancellationToken ct)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COALESCE(RE_ARABIC,''),COALESCE(VAT_NO,''),COALESCE(SEJEL_CO,''),CONCAT_WS(' ',NULLIF(CITY,''),NULLIF(ZONE,''),NULLIF(STREAT,''),NULLIF(BUILDING,''),NULLIF(POSTAL,'')) FROM AD_REPORT ORDER BY ACT_NO LIMIT 1";
        await using var r = await command.ExecuteReaderAsync(ct);
        // With no AD_REPORT row, every company field is empty. All four columns are wrapped in
        // COALESCE or CONCAT_WS, so GetString never sees NULL.
        return await r.ReadAsync(ct) ? (r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3)) : ("", "", "", "");
    }

    /// <summary>
    /// With no matching row, the number is shown as text. A row whose T_NAME is NULL gives ""
    /// instead, because DBNull.ToString() is empty.
    /// </summary>
    private async Task<string> PartyNameAsync(long partyNo, CancellationToken ct) =>
        (await ScalarAsync(_connectionString, "SELECT T_NAME FROM TYPE_ACCOUNT WHERE T_NO=:V LIMIT 1", partyNo, ct))?.ToString() ?? partyNo.ToString(CultureInfo.InvariantCulture);

    private static string H(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);
    /// <summary>
    /// "N2" with the invariant culture adds thousands separators and two decimals, for example
    /// 1234.5 becomes "1,234.50".
    /// </summary>
    private static string N(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);

    private string BuildSaleHtml(CashierInvoiceData x)
    {
        // TYPE_OP 3 or 4 gets the sales-return credit-note title. Otherwise a blank customer VAT
        // number gives the simplified tax invoice title, and a filled one gives the full tax
        // invoice title.
        var title = x.TypeOp is 3 or 4 ? "إشعار دائن — مرتجع مبيعات" : string.IsNullOrWhiteSpace(x.CustomerVat) ? "فاتورة ضريبية مبسطة" : "فاتورة ضريبية";
        var qr = BuildQrPngBase64(x.QrBase64);
        // The logo is always labelled as PNG in the data URI, whatever the stored bytes are.
        var logo = x.CompanyLogo is { Length: > 0 } ? $"<img class='logo' src='data:image/png;base64,{Convert.ToBase64String(x.CompanyLogo)}'>" : "";
        var lines = new StringBuilder();
        for (var i = 0; i < x.Lines.Count; i++)
        {
            var line = x.Lines[i];
            lines.Append($"<tr><td>{i + 1}</td><td class='item'>{H(line.ItemName)}<small>{H(line.Barcode)}</small></td><td>{line.Quantity:0.###}</td><td>{N(line.UnitPrice)}</td><td>{line.TaxPercent:0.##}%</td><td>{N(line.Total)}</td></tr>");
        }
        // The grand total is NetAmount + TaxAmount, for example 100.00 + 15.00 = 115.00. Discount
        // is shown on its own line but is not subtracted again.
        return $$"""
<!doctype html><html lang="ar" dir="rtl"><head><meta charset="utf-8"><style>
{{_riyalCss}}
@page{size:A4;margin:10mm}*{box-sizing:border-box}body{font-family:Tahoma,Arial,sans-serif;color:#19342b;font-size:12px;margin:0}
.head{display:flex;justify-content:space-between;gap:14px;align-items:center;border-bottom:3px solid #176b58;padding-bottom:10px}
.company{font-size:20px;font-weight:700}.org{line-height:1.8;color:#52655d}.logo{max-width:110px;max-height:75px;object-fit:contain}
h1{text-align:center;color:#176b58;font-size:23px;margin:14px 0}.meta{display:grid;grid-template-columns:1fr 1fr;gap:8px;margin:10px 0 16px}
.meta div{border:1px solid #cedbd4;border-radius:5px;padding:7px}table{width:100%;border-collapse:collapse;table-layout:fixed}
th,td{border:1px solid #b9cec4;padding:7px 5px;text-align:center;vertical-align:top}th{background:#e5f3ed;color:#164a3a}tr{break-inside:avoid}
.item{text-align:right;width:38%;overflow-wrap:anywhere}.item small{display:block;color:#6c7d75;margin-top:3px}
.bottom{display:flex;justify-content:space-between;align-items:flex-start;margin-top:14px}.qr{width:130px;height:130px}
.totals{width:48%}.totals div{display:flex;justify-content:space-between;border-bottom:1px solid #dae4de;padding:6px}.totals .grand{background:#e5f3ed;font-weight:700;font-size:15px}
.note{margin-top:14px;border:1px solid #dae4de;padding:8px;white-space:pre-wrap}
</style></head><body>
<div class="head"><div><div class="company">{{H(x.CompanyName)}}</div><div class="org">الرقم الضريبي: {{H(x.CompanyVat)}}<br>السجل التجاري: {{H(x.CompanyCommercialRegister)}}<br>{{H(x.CompanyAddress)}}</div></div>{{logo}}</div>
<h1>{{title}}</h1>
<div class="meta"><div><b>رقم الفاتورة:</b> {{H(x.DocumentNo)}}</div><div><b>التاريخ:</b> {{x.Date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}} {{H(x.Time)}}</div>
<div><b>العميل:</b> {{H(x.CustomerName)}}</div><div><b>الرقم الضريبي للعميل:</b> {{H(x.CustomerVat)}} &nbsp; <b>الجوال:</b> {{H(x.Mobile)}}</div></div>
<table><thead><tr><th style="width:6%">م</th><th class="item">الصنف</th><th>الكمية</th><th>السعر شامل الضريبة</th><th>الضريبة</th><th>الإجمالي</th></tr></thead><tbody>{{lines}}</tbody></table>
<div class="bottom">{{(qr is null ? "<div></div>" : $"<img class='qr' src='data:image/png;base64,{qr}'>")}}
<div class="totals"><div><span>الإجمالي قبل الضريبة</span><span>{{N(x.NetAmount)}}</span></div><div><span>الخصم</span><span>{{N(x.Discount)}}</span></div>
<div><span>ضريبة القيمة المضافة</span><span>{{N(x.TaxAmount)}}</span></div><div class="grand"><span>الإجمالي شامل الضريبة</span><span>{{N(x.NetAmount + x.TaxAmount)}} <span class="sar">&#x20C1;</span></span></div></div></div>
{{(string.IsNullOrWhiteSpace(x.InvoiceNote) ? "" : $"<div class='note'>{H(x.InvoiceNote)}</div>")}}
{{(string.IsNullOrWhiteSpace(x.CompanyBillNote) ? "" : $"<div class='note'>{H(x.CompanyBillNote)}</div>")}}
</body></html>
""";
    }

    private string BuildCashierHtml(CashierInvoiceData x, string paperWidth)
    {
        var qr = BuildQrPngBase64(x.QrBase64);
        var lines = new StringBuilder();
        foreach (var line in x.Lines)
            lines.Append($"<div class='line'><div class='name'>{H(line.ItemName)}</div><div class='row'><span>{line.Quantity:0.###} × {N(line.UnitPrice)}</span><strong>{N(line.Total)}</strong></div></div>");
        // The page height is estimated, not measured: 120 mm + 12 mm per line + 40 mm with a QR.
        // For example, 5 lines with a QR give 220 mm.
        var height = 120 + x.Lines.Count * 12 + (qr is null ? 0 : 40);
        // Only cash and network amounts are listed; CashReceived is loaded but not printed here.
        return $$"""
<!doctype html><html lang="ar" dir="rtl"><head><meta charset="utf-8"><style>
{{_riyalCss}}
@page{size:{{paperWidth}} {{height}}mm;margin:2.5mm 4mm 2.5mm 3mm}*{box-sizing:border-box}html,body{margin:0;padding:0}
body{font-family:Tahoma,Arial,sans-serif;color:#000;font-size:12px;font-weight:600;line-height:1.35}
.c{text-align:center}.title{font-size:17px;font-weight:900}.meta{border-top:1px dashed #333;border-bottom:1px dashed #333;margin:5px 0;padding:4px 0}
.line{border-bottom:1px dashed #777;padding:3px 0}.row{display:flex;justify-content:space-between}.row strong{direction:ltr}
.total{font-size:14px;font-weight:900;border-top:2px solid #000;margin-top:4px;padding-top:4px}.qr{width:36mm;height:36mm;display:block;margin:5px auto}
</style></head><body>
<div class="c title">{{H(x.CompanyName)}}</div><div class="c">الرقم الضريبي: {{H(x.CompanyVat)}}</div><div class="c">{{H(x.CompanyAddress)}}</div>
<div class="c title">{{(x.TypeOp is 3 or 4 ? "مرتجع مبيعات" : "فاتورة ضريبية مبسطة")}}</div>
<div class="meta"><div class="row"><span>رقم الفاتورة</span><strong>{{H(x.DocumentNo)}}</strong></div><div class="row"><span>التاريخ</span><strong>{{x.Date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}} {{H(x.Time)}}</strong></div>
<div class="row"><span>العميل</span><span>{{H(x.CustomerName)}}</span></div><div class="row"><span>الكاشير</span><span>{{H(x.UserName)}}</span></div></div>
{{lines}}
<div class="row"><span>قبل الضريبة</span><strong>{{N(x.NetAmount)}}</strong></div><div class="row"><span>الخصم</span><strong>{{N(x.Discount)}}</strong></div>
<div class="row"><span>الضريبة</span><strong>{{N(x.TaxAmount)}}</strong></div><div class="row total"><span>الإجمالي</span><strong>{{N(x.NetAmount + x.TaxAmount)}}</strong></div>
<div class="row"><span>نقدًا</span><strong>{{N(x.CashPaid)}}</strong></div><div class="row"><span>شبكة</span><strong>{{N(x.NetworkPaid)}}</strong></div>
{{(qr is null ? "" : $"<img class='qr' src='data:image/png;base64,{qr}'>")}}
<div class="c">{{H(x.CompanyBillNote)}}</div>
</body></html>
""";
    }

    private async Task<string> PurchaseHtmlAsync(string title, string referenceNo, DateTime date, string supplierName, string notes,
        IReadOnlyList<PurchaseDocumentLine> documentLines, bool includeBarcode, bool includePrices, CancellationToken ct)
    {
        var company = await CompanyAsync(ct);
        var lines = new StringBuilder();
        decimal net = 0, tax = 0;
        for (var i = 0; i < documentLines.Count; i++)
        {
            var line = documentLines[i];
            // Each line is rounded before being added to the totals, and tax is taken from the
            // rounded net. For example, 3 × 10 with a 10% discount gives net 27.00; 15% tax gives
            // 4.05, so the line shows 31.05.
            var lineNet = Math.Round(line.Quantity * line.CostBeforeTax * (100 - line.DiscountPercent) / 100, 2);
            var lineTax = Math.Round(lineNet * line.TaxPercent / 100, 2);
            net += lineNet; tax += lineTax;
            lines.Append($"<tr><td>{i + 1}</td><td class='item'>{H(line.ItemName)}{(includeBarcode ? $"<small>{H(line.Barcode)}</small>" : "")}</td><td>{line.Quantity:0.###}</td>" +
                (includePrices ? $"<td>{N(line.CostBeforeTax)}</td><td>{line.DiscountPercent:0.##}%</td><td>{line.TaxPercent:0.##}%</td><td>{N(lineNet + lineTax)}</td>" : "") + "</tr>");
        }
        var priceHeads = includePrices ? "<th>التكلفة قبل الضريبة</th><th>الخصم</th><th>الضريبة</th><th>الإجمالي</th>" : "";
        // Totals are always summed but shown only with prices. Without prices, receiver and
        // storekeeper signature lines take their place.
        var totals = includePrices
            ? $"<div class='totals'><div><span>الإجمالي قبل الضريبة</span><span>{N(net)}</span></div><div><span>الضريبة</span><span>{N(tax)}</span></div><div class='grand'><span>الإجمالي</span><span>{N(net + tax)}</span></div></div>"
            : "<div class='sign'><span>توقيع المستلم</span><span>توقيع أمين المخزن</span></div>";
        return $$"""
<!doctype html><html lang="ar" dir="rtl"><head><meta charset="utf-8"><style>
@page{size:A4;margin:10mm}*{box-sizing:border-box}body{font-family:Tahoma,Arial,sans-serif;color:#19342b;font-size:12px;margin:0}
.head{border-bottom:3px solid #176b58;padding-bottom:8px}.company{font-size:19px;font-weight:700}.org{color:#52655d;line-height:1.7}
h1{text-align:center;color:#176b58;font-size:21px;margin:12px 0}.meta{display:grid;grid-template-columns:1fr 1fr;gap:8px;margin-bottom:14px}
.meta div{border:1px solid #cedbd4;border-radius:5px;padding:7px}table{width:100%;border-collapse:collapse}th,td{border:1px solid #b9cec4;padding:6px 5px;text-align:center}
th{background:#e5f3ed}.item{text-align:right;overflow-wrap:anywhere}.item small{display:block;color:#6c7d75}tr{break-inside:avoid}
.totals{width:46%;margin:14px 0 0 auto}.totals div{display:flex;justify-content:space-between;border-bottom:1px solid #dae4de;padding:6px}.grand{background:#e5f3ed;font-weight:700}
.sign{display:flex;justify-content:space-around;margin-top:40px}.note{margin-top:12px;white-space:pre-wrap}
</style></head><body>
<div class="head"><div class="company">{{H(company.Name)}}</div><div class="org">الرقم الضريبي: {{H(company.Vat)}} — السجل التجاري: {{H(company.Register)}}<br>{{H(company.Address)}}</div></div>
<h1>{{H(title)}}</h1>
<div class="meta"><div><b>رقم المستند:</b> {{H(referenceNo)}}</div><div><b>التاريخ:</b> {{date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}}</div><div><b>المورد:</b> {{H(supplierName)}}</div><div><b>عدد الأصناف:</b> {{documentLines.Count}}</div></div>
<table><thead><tr><th>م</th><th class="item">الصنف</th><th>الكمية</th>{{priceHeads}}</tr></thead><tbody>{{lines}}</tbody></table>
{{totals}}
{{(string.IsNullOrWhiteSpace(notes) ? "" : $"<div class='note'><b>ملاحظات:</b> {H(notes)}</div>")}}
</body></html>
""";
    }
}
