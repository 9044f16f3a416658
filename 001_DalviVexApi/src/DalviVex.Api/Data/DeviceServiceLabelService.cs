/*
 * Builds device-service follow-ups: it queues an outbox text message for the customer's phone,
 * renders a label as HTML, converts it to PDF with a headless browser process, and can send that
 * PDF to a printer through a separate print executable. ExecuteAsync drives the flow over one
 * database connection. It looks up the user and company names first, then inserts the message,
 * then writes HTML into a per-call temp folder, renders it, copies the PDF into the output
 * directory and prints it. GetPath later resolves saved PDFs by bare file name from that same
 * output directory.
 */
using DalviVex.Api.Contracts;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace DalviVex.Api.Data;

public sealed class DeviceServiceLabelService
{
    private readonly string _connectionString;
    /// <summary>
    /// ExecuteAsync writes PDFs into this directory, and GetPath only resolves names inside it.
    /// </summary>
    private readonly string _outputDirectory;
    private readonly string _browserPath;
    /// <summary>
    /// This path may point to a file that does not exist, so Print checks for it before launching.
    /// </summary>
    private readonly string _silentPrinterPath;
    private readonly ILogger<DeviceServiceLabelService> _logger;

    public DeviceServiceLabelService(
        IConfiguration configuration,
        IWebHostEnvironment environment,
        ILogger<DeviceServiceLabelService> logger)
    {
        _logger = logger;
        // A missing key fails construction, so the service cannot be created without a database
        // connection string.
        _connectionString = configuration["PostgreSQL:ConnectionString"]
            ?? throw new InvalidOperationException("Oracle connection string is missing.");
        _outputDirectory = configuration["Reports:DeviceServiceLabelDirectory"]
            ?? Path.Combine(environment.ContentRootPath, "reports", "service");
        _browserPath = configuration["Reports:BrowserExecutable"]
            ?? @"C:\Program Files\Google\Chrome\Application\chrome.exe";
        _silentPrinterPath = ResolveSilentPrinterPath(
            configuration["Reports:SilentPdfPrinterExecutable"],
            environment.ContentRootPath);
    }

    /// <summary>
    /// A configured path is used only if the file exists, and relative values are taken from the
    /// content root, so "bin/p.exe" becomes contentRoot/bin/p.exe. Otherwise the default under
    /// Tools is returned without checking that it exists.
    /// </summary>
    private static string ResolveSilentPrinterPath(string? configuredPath, string contentRoot)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            var configured = Path.IsPathRooted(configuredPath)
                ? configuredPath
                : Path.Combine(contentRoot, configuredPath);
            if (File.Exists(configured)) return configured;
        }

        return Path.Combine(contentRoot, "Tools", "SumatraPDF.exe");
    }

    public string? GetPath(string fileName)
    {
        // Only a bare name is accepted: for "../a.PDF", GetFileName yields "a.PDF", which differs
        // from the input, so the method returns null. As a result, only files directly inside the
        // output directory are resolved.
        if (string.IsNullOrWhiteSpace(fileName) || Path.GetFileName(fileName) != fileName) return null;
        var path = Path.Combine(_outputDirectory, fileName);
        return File.Exists(path) ? path : null;
    }
    public async Task<DeviceServiceResponse> ExecuteAsync(DeviceServiceRequest request, CancellationToken ct)
    {
        // The normalized number must be at least 9 characters long, and sending or labelling must
        // be requested, before any database work starts.
        var phone = WhatsAppPhoneNumberFormatter.NormalizeRecipient(request.Phone);
        if (phone.Length < 9) throw new InvalidOperationException("VALID_MOBILE_REQUIRED");
        if (!request.SendWhatsApp && !request.CreateLabel) throw new InvalidOperationException("SELECT_SEND_OR_PRINT");

        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // The user lookup runs first and throws for locked, deleted or unknown users, so nothing
        // is queued for them.
        var userName = await GetUserName(cn, request.UserNo, ct);
        var companyName = await GetCompanyName(cn, request.UserNo, ct);
        var queued = 0;
        if (request.SendWhatsApp)
        {
            var message = BuildWhatsAppMessage(request, companyName);
            await using var command = cn.CreateCommand();
            command.CommandText = "INSERT INTO WA_OUTBOX(CFG_ID,PHONE_E164,MSG_TYPE,TEXT_BODY,MEDIA_IS_LOCAL,STATUS,CREATED_AT) VALUES(1,:P,'text',:B,0,'NEW',CURRENT_TIMESTAMP)";
            command.Parameters.Add("P", NpgsqlDbType.Varchar).Value = phone;
            command.Parameters.Add("B", NpgsqlDbType.Varchar).Value = message;
            // ExecuteNonQueryAsync returns the affected row count, so queued is 1 after a
            // successful insert and 0 when sending was not requested.
            queued = await command.ExecuteNonQueryAsync(ct);
        }

        // The message insert does not share a transaction with the label steps, so a later label
        // failure leaves the queued row in place.
        if (!request.CreateLabel)
            return new DeviceServiceResponse(queued, false, false, null, null);

        if (!File.Exists(_browserPath)) throw new InvalidOperationException("PDF_BROWSER_NOT_FOUND");
        Directory.CreateDirectory(_outputDirectory);
        // The timestamp plus a GUID keeps names distinct even for two calls in the same second,
        // for example SERVICE-<14 digits>-<32 hex>.PDF.
        var fileName = $"SERVICE-{DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}-{Guid.NewGuid():N}.PDF";
        var output = Path.Combine(_outputDirectory, fileName);
        // Each call gets its own temp folder for the HTML, the browser profile and the rendered
        // PDF. The finally block deletes it and ignores any errors from the delete.
        var temp = Path.Combine(Path.GetTempPath(), "pritezo-device-service", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            var html = Path.Combine(temp, "label.html");
            var rendered = Path.Combine(temp, fileName);
            await File.WriteAllTextAsync(html, BuildHtml(request, phone, userName), new UTF8Encoding(false), ct);
            await RenderPdf(html, rendered, temp, ct);
            // The PDF is rendered in temp and then copied, overwriting any file with the same
            // name, so only a finished render reaches the output directory.
            File.Copy(rendered, output, true);
            if (!File.Exists(output) || new FileInfo(output).Length <= 0) throw new InvalidOperationException("SERVICE_LABEL_NOT_CREATED");
            // When DirectPrint is false, the && short-circuits and Print never runs. Orientation
            // uses the unclamped request sizes: 50×30 or 40×40 prints landscape, and 30×50 prints
            // portrait.
            var printed = request.DirectPrint && await Print(output, request.PrinterName!, request.LabelWidthMm >= request.LabelHeightMm, ct);
            return new DeviceServiceResponse(queued, true, printed, "/api/sales/device-service/labels/" + Uri.EscapeDataString(fileName), fileName);
        }
        catch (Exception ex)
        {
            // The error is logged and rethrown so the caller still sees the original exception;
            // the temp cleanup in finally runs afterwards.
            _logger.LogError(ex, "Failed to create device-service label for {Phone}", phone);
            throw;
        }
        finally { try { Directory.Delete(temp, true); } catch { } }
    }

    /// <summary>
    /// The query prefers U_NAME and falls back to US_NAME. A missing row or a null name throws
    /// UnauthorizedAccessException.
    /// </summary>
    private static async Task<string> GetUserName(NpgsqlConnection cn, long userNo, CancellationToken ct)
    {
        await using var command = cn.CreateCommand();
        command.CommandText = "SELECT COALESCE(U_NAME,US_NAME) FROM USERS WHERE US_NO=:U AND COALESCE(US_LOCK,0)=0 AND COALESCE(US_DELETE,0)=0";
        command.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
        var value = (await command.ExecuteScalarAsync(ct))?.ToString();
        return value ?? throw new UnauthorizedAccessException("ACTIVE_USER_NOT_FOUND");
    }
    private static async Task<string> GetCompanyName(NpgsqlConnection cn, long userNo, CancellationToken ct)
    {
        await using var command = cn.CreateCommand();
        // Rows whose ACT_NO matches the user's highest ACT_NO rank first. If the user has no row,
        // the COALESCE compares each row with itself, so all rows rank equally and LIMIT 1 returns
        // any one of them. A blank Arabic name falls through to the English column and then to a
        // fixed default.
        command.CommandText = @"SELECT COALESCE(NULLIF(TRIM(A.RE_ARABIC),''),NULLIF(TRIM(A.RE_ENGLISH),''),'المنشأة')
  FROM AD_REPORT A
 ORDER BY CASE WHEN A.ACT_NO=COALESCE((SELECT MAX(U.ACT_NO) FROM USERS U WHERE U.US_NO=:U),A.ACT_NO) THEN 0 ELSE 1 END
 LIMIT 1";
        command.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
        var value = (await command.ExecuteScalarAsync(ct))?.ToString()?.Trim();
        // The same default is applied when no AD_REPORT row exists or the result trims to empty.
        return value is { Length: > 0 } ? value : "المنشأة";
    }

    private static string BuildWhatsAppMessage(DeviceServiceRequest request, string companyName)
    {
        // Blank input gets a default text. The fixed sign-off phrases are removed
        // case-insensitively before the company name and footer are appended, so they do not
        // appear twice.
        var text = request.Message?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text)) text = "تم إرسال هذه الرسالة إليكم من خلال نظام المنشأة.";
        text = text.Replace("مع تحيات PRITEZO.", string.Empty, StringComparison.OrdinalIgnoreCase)
                   .Replace("Regards, PRITEZO.", string.Empty, StringComparison.OrdinalIgnoreCase)
                   .TrimEnd();
        return text + "\n\n— " + companyName + "\nPRITEZO ERP";
    }
    private static string BuildHtml(DeviceServiceRequest x, string phone, string userName)
    {
        // For example, 50.00 gives "50" and 57.5 gives "57.5", always with a dot whatever the
        // server culture.
        static string N(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        // Sizes are clamped, so a 200×10 mm request becomes 150×18 mm.
        var width = Math.Clamp(x.LabelWidthMm, 30m, 150m);
        var height = Math.Clamp(x.LabelHeightMm, 18m, 150m);
        // Sizes within 0.1 mm of 40×22 use a compact layout that shows only the phone and the
        // problem; 40.05×21.95 qualifies.
        var sameAsBarcode = Math.Abs(width - 40m) < 0.1m && Math.Abs(height - 22m) < 0.1m;
        if (sameAsBarcode)
        {
            return $@"<!doctype html><html lang=""ar"" dir=""rtl""><head><meta charset=""utf-8""><style>
@page{{size:40mm 22mm;margin:0}}*{{box-sizing:border-box}}html,body{{width:40mm;height:22mm;margin:0;padding:0;overflow:hidden}}body{{font-family:Tahoma,Arial;color:#000;padding:.8mm}}.label{{width:100%;height:100%;border:.3mm solid #000;display:flex;flex-direction:column;overflow:hidden}}.phone{{direction:ltr;text-align:center;font-size:10pt;font-weight:900;line-height:1.15;padding:.7mm .5mm;border-bottom:.25mm solid #000;white-space:nowrap}}.problem{{direction:rtl;text-align:center;font-size:9pt;font-weight:900;line-height:1.15;flex:1;padding:.8mm;display:flex;align-items:center;justify-content:center;overflow:hidden;word-break:break-word}}
</style></head><body><div class=""label""><div class=""phone"">{Enc(phone)}</div><div class=""problem"">{Enc(x.Problem)}</div></div></body></html>";
        }
        // Every user value passes through Enc, so text is trimmed and HTML-encoded before it is
        // inlined. Optional sections are left out when they are blank.
        var resolution = string.IsNullOrWhiteSpace(x.Resolution) ? string.Empty : "<div><b>الإجراء:</b> " + Enc(x.Resolution) + "</div>";
        return $@"<!doctype html><html lang=""ar"" dir=""rtl""><head><meta charset=""utf-8""><style>
@page{{size:{N(width)}mm {N(height)}mm;margin:0}}*{{box-sizing:border-box}}html,body{{width:{N(width)}mm;height:{N(height)}mm;margin:0;padding:0;overflow:hidden}}body{{font-family:Tahoma,Arial;color:#000;padding:1.2mm;font-size:7.4px;line-height:1.25}}.label{{height:100%;border:1px solid #000;padding:1mm;overflow:hidden}}.head{{font-weight:900;font-size:9px;text-align:center;border-bottom:1px solid #000;margin-bottom:.7mm;padding-bottom:.5mm}}.row{{display:flex;justify-content:space-between;gap:1mm}}b{{font-weight:900}}.problem{{font-size:8px;font-weight:700;border:1px solid #444;padding:.6mm;margin:.6mm 0;max-height:8mm;overflow:hidden}}.foot{{font-size:6.4px;border-top:1px dashed #555;margin-top:.6mm;padding-top:.5mm}}
</style></head><body><div class=""label""><div class=""head"">بطاقة متابعة جهاز{(string.IsNullOrWhiteSpace(x.Status) ? "" : " — " + Enc(x.Status))}</div><div class=""row""><span><b>العميل:</b> {Enc(x.CustomerName)}</span><span><b>الجوال:</b> {Enc(phone)}</span></div><div><b>الجهاز:</b> {Enc(x.DeviceName)}</div>{(string.IsNullOrWhiteSpace(x.Problem) ? "" : "<div class='problem'><b>المشكلة:</b> " + Enc(x.Problem) + "</div>")}{resolution}<div class=""foot"">استلم بواسطة: {Enc(userName)} — {DateTime.Now.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture)}</div></div></body></html>";
    }
    private async Task RenderPdf(string html, string output, string temp, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = _browserPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardError = true
        };
        // The browser profile lives in the temp folder, so each render starts with its own
        // profile, and the HTML path is passed as a file URI.
        foreach (var arg in new[] { "--headless=new", "--no-sandbox", "--disable-gpu", "--no-pdf-header-footer", "--user-data-dir=" + Path.Combine(temp, "profile"), "--print-to-pdf=" + output, new Uri(html).AbsoluteUri }) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("PDF_PROCESS_NOT_STARTED");
        // Standard error is read concurrently so a full pipe cannot stall the process, and its
        // text is attached to the failure message.
        var errorTask = process.StandardError.ReadToEndAsync(ct);
        // The linked source cancels on the caller's token or after 60 seconds. In either case the
        // process tree is killed and the cancellation is rethrown.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(60));
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException) { try { process.Kill(true); process.WaitForExit(); } catch { } throw; }
        // After the process exits, the loop checks up to 80 times at 250 ms intervals, about 20
        // seconds in all, for a non-empty output file.
        for (var i = 0; i < 80; i++) { await Task.Delay(250, ct); if (File.Exists(output) && new FileInfo(output).Length > 0) return; }
        throw new InvalidOperationException("SERVICE_LABEL_PDF_NOT_CREATED: " + await errorTask);
    }
    /// <summary>
    /// Any nonzero exit code is reported as a failure; when the method returns, it returns true.
    /// </summary>
    private async Task<bool> Print(string output, string printerName, bool landscape, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(printerName)) throw new InvalidOperationException("PRINTER_NAME_REQUIRED");
        if (!File.Exists(_silentPrinterPath)) throw new InvalidOperationException("SILENT_PRINT_ENGINE_NOT_FOUND");
        var psi = new ProcessStartInfo
        {
            FileName = _silentPrinterPath,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // The printer name is trimmed, and noscale keeps the PDF at its own page size.
        foreach (var argument in new[] { "-print-to", printerName.Trim(), "-print-settings", landscape ? "noscale,landscape" : "noscale,portrait", "-silent", output })
            psi.ArgumentList.Add(argument);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("PRINT_PROCESS_NOT_STARTED");
        await process.WaitForExitAsync(ct);
        if (process.ExitCode != 0) throw new InvalidOperationException("DIRECT_PRINT_FAILED");
        return true;
    }
    /// <summary>
    /// Null becomes an empty string, so Enc never returns null.
    /// </summary>
    internal static string Enc(string? value) => WebUtility.HtmlEncode(value?.Trim() ?? string.Empty);
}
