/*
 * Renders a sales quotation to PDF and queues the PDF for sending. GenerateAsync reads the quote
 * through the gateway and loads the issuing organisation's header from PostgreSQL. It writes the
 * HTML from BuildHtml into a throwaway temp folder and runs a headless browser with
 * --print-to-pdf, then copies the result to a fixed per-quote path under the configured output
 * directory. GetPath checks that same path without rendering, and QueueWhatsAppAsync inserts an
 * outbox row pointing at an existing PDF. Renders of one quote number are serialised through a
 * static semaphore table that every instance shares.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using DalviVex.Api.Contracts;
using DalviVex.Api.Data;

namespace DalviVex.Api.Services;

public sealed class QuotePdfService
{
    /// <summary>
    /// Holds one semaphore per quote number, shared by every instance because the field is static.
    /// GenerateAsync adds an entry on demand and removes it in its finally block when the released
    /// count reads 1, so entries are not kept for every quote ever rendered.
    /// </summary>
    private static readonly ConcurrentDictionary<long, SemaphoreSlim> RenderLocks = new();
    private readonly IOracleSalesGateway _gateway;
    private readonly ILogger<QuotePdfService> _logger;
    /// <summary>
    /// An empty _outputDirectory makes GetPath and GenerateAsync return null. _browserPath is empty
    /// when ResolveBrowser finds no existing executable.
    /// </summary>
    private readonly string _connectionString, _outputDirectory, _browserPath, _riyalCss;

    /// <summary>
    /// Only the connection string is mandatory, and a missing one fails construction. The browser
    /// path is resolved once here, so this instance does not see an executable that is installed
    /// later.
    /// </summary>
    public QuotePdfService(IConfiguration configuration, IWebHostEnvironment environment, IOracleSalesGateway gateway, ILogger<QuotePdfService> logger)
    { _gateway = gateway; _logger = logger; _connectionString = configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("PostgreSQL connection string is missing."); _outputDirectory = configuration["Reports:OutputDirectory"] ?? string.Empty; _browserPath = ResolveBrowser(configuration["Reports:BrowserExecutable"]); _riyalCss = ReportFontAssets.SaudiRiyalCss(environment.ContentRootPath); }
    public string? GetPath(long quoteNo)
    {
        if (quoteNo <= 0 || string.IsNullOrWhiteSpace(_outputDirectory)) return null;
        var path = Path.Combine(_outputDirectory, "quotes", $"quote-{quoteNo}.pdf");
        // A zero-length file counts as absent, so callers only get a path to a PDF with content.
        return File.Exists(path) && new FileInfo(path).Length > 0 ? path : null;
    }
    /// <summary>
    /// Returns the final PDF path, or null when the quote is not visible to the user, the output
    /// directory or browser is missing, or no organisation row matches. Any exception inside the
    /// render step, including cancellation and the 90-second timeout, is logged and also yields
    /// null.
    /// </summary>
    public async Task<string?> GenerateAsync(long userNo, long quoteNo, CancellationToken ct)
    {
        // The user number goes to the gateway, so a quote this user may not access returns null
        // before any lock is taken.
        var quote = await _gateway.GetQuoteAsync(userNo, quoteNo, ct);
        if (quote is null || string.IsNullOrWhiteSpace(_outputDirectory) || !File.Exists(_browserPath)) return null;
        // Concurrent callers for the same quote share one semaphore, so a second request waits
        // instead of writing the same target file at the same time. The static lambda captures
        // nothing.
        var gate = RenderLocks.GetOrAdd(quoteNo, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            var org = await LoadOrganizationAsync(userNo, quoteNo, ct);
            if (org is null) return null;
            var target = Path.Combine(_outputDirectory, "quotes", $"quote-{quoteNo}.pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Each render gets its own GUID-named folder for the HTML, the output PDF and the
            // browser profile, so renders of different quotes never share files.
            var temporary = Path.Combine(Path.GetTempPath(), "pritezo-quote", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            try
            {
                var html = Path.Combine(temporary, "quote.html"); var rendered = Path.Combine(temporary, "quote.pdf");
                await File.WriteAllTextAsync(html, BuildHtml(quote, org.Value), new UTF8Encoding(false), ct);
                var start = new ProcessStartInfo { FileName = _browserPath, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
                foreach (var argument in new[] { "--headless=old", "--no-sandbox", "--disable-gpu", "--no-pdf-header-footer", "--allow-file-access-from-files", "--user-data-dir=" + Path.Combine(temporary, "profile"), "--print-to-pdf=" + rendered, new Uri(html).AbsoluteUri }) start.ArgumentList.Add(argument);
                using var process = Process.Start(start); if (process is null) return null;
                // The linked source ends the wait on the caller's token or after 90 seconds,
                // whichever comes first.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(90));
                try { await process.WaitForExitAsync(timeout.Token); }
                catch (OperationCanceledException) { try { process.Kill(true); process.WaitForExit(); } catch { } throw; }
                // Allows for the PDF appearing after the process exits. It polls up to 20 times at
                // 250 ms, about 5 seconds, until the file exists and is non-empty.
                for (var attempt = 0; attempt < 20 && (!File.Exists(rendered) || new FileInfo(rendered).Length == 0); attempt++) await Task.Delay(250, ct);
                if (!File.Exists(rendered) || new FileInfo(rendered).Length == 0) return null;
                // Overwrites any earlier PDF for this quote, while the quote's semaphore is still
                // held.
                File.Copy(rendered, target, true); return target;
            }
            catch (Exception ex) { _logger.LogError(ex, "Failed to render quotation {QuoteNo}", quoteNo); return null; }
            finally { try { Directory.Delete(temporary, true); } catch { } }
        }
        finally { gate.Release(); if (gate.CurrentCount == 1) RenderLocks.TryRemove(new KeyValuePair<long, SemaphoreSlim>(quoteNo, gate)); }
    }
    /// <summary>
    /// Returns the number of rows inserted. It returns 0 when the mobile number normalises to
    /// blank, and then nothing is queued. Disabled settings, an inaccessible quote and a missing or
    /// empty PDF throw exceptions with code-style messages instead.
    /// </summary>
    public async Task<int> QueueWhatsAppAsync(long userNo, long quoteNo, string mediaPath, WhatsAppSettings settings, CancellationToken ct)
    {
        if (!settings.Enabled || !settings.PasswordConfigured) throw new InvalidOperationException("WHATSAPP_INTEGRATION_DISABLED");
        var quote = await _gateway.GetQuoteAsync(userNo, quoteNo, ct) ?? throw new UnauthorizedAccessException("QUOTE_NOT_FOUND_OR_NOT_ALLOWED");
        if (!File.Exists(mediaPath) || new FileInfo(mediaPath).Length == 0) throw new InvalidOperationException("QUOTE_PDF_NOT_FOUND");
        var phone = WhatsAppPhoneNumberFormatter.NormalizeRecipient(quote.MobileNo, null);
        if (string.IsNullOrWhiteSpace(phone)) return 0;
        await using var connection = new Npgsql.NpgsqlConnection(_connectionString); await connection.OpenAsync(ct); await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO WA_OUTBOX
                (CFG_ID,PHONE_E164,MSG_TYPE,TEXT_BODY,MEDIA_URL,MEDIA_CAPTION,MEDIA_IS_LOCAL,STATUS,CREATED_AT)
            VALUES(:CFG,:PHONE,'media',NULL,:MEDIA,:CAPTION,1,'NEW',CURRENT_TIMESTAMP)
            """;
        // An unset ConfigId falls back to 1.
        command.Parameters.Add("CFG", NpgsqlTypes.NpgsqlDbType.Bigint).Value = settings.ConfigId ?? 1L;
        command.Parameters.Add("PHONE", NpgsqlTypes.NpgsqlDbType.Varchar).Value = phone;
        // Stores an absolute path, and the SQL sets MEDIA_IS_LOCAL to 1, so the row refers to a
        // file on this machine rather than a URL.
        command.Parameters.Add("MEDIA", NpgsqlTypes.NpgsqlDbType.Varchar).Value = Path.GetFullPath(mediaPath);
        // The caption holds the customer name, quote reference and grand total. The total's 0.00
        // format follows the current culture's decimal separator.
        command.Parameters.Add("CAPTION", NpgsqlTypes.NpgsqlDbType.Varchar).Value = $"عزيزي {quote.CustomerName}\r\nمرفق عرض السعر رقم {quote.QuoteReference}\r\nالإجمالي: {quote.GrandTotal:0.00} ر.س";
        return await command.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Returns null when no RATE row matches the quote number and user. Otherwise it returns the
    /// first row's values.
    /// </summary>
    private async Task<(string CompanyName, string Vat, string Cr, string Address, byte[]? Logo)?> LoadOrganizationAsync(
        long userNo,
        long quoteNo,
        CancellationToken ct)
    {
        await using var connection = new Npgsql.NpgsqlConnection(_connectionString);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        // The LEFT JOIN keeps the quote even without an AD_REPORT row, and COALESCE then yields
        // empty strings. NULLIF turns blank address parts into NULL, so CONCAT_WS skips them
        // without doubled spaces. A NULL F_DELETE counts as 1.
        command.CommandText = """
            SELECT COALESCE(A.RE_ARABIC,''),COALESCE(A.VAT_NO,''),COALESCE(A.SEJEL_CO,''),
                   CONCAT_WS(' ',NULLIF(A.CITY,''),NULLIF(A.ZONE,''),NULLIF(A.STREAT,''),
                       NULLIF(A.BUILDING,''),NULLIF(A.POSTAL,'')),A.RE_PIC
              FROM RATE R LEFT JOIN AD_REPORT A ON A.ACT_NO=R.ACT_NO
             WHERE R.FS_NO=:F AND R.US_NO=:U AND COALESCE(R.F_DELETE,1)=1 AND R.TYPE_OP IN(1,2)
            """;
        command.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Bigint).Value = quoteNo;
        command.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = userNo;
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return null;
        // A NULL logo becomes null, and BuildHtml then leaves out the image.
        return (reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
            reader.IsDBNull(4) ? null : (byte[])reader.GetValue(4));
    }
    private string BuildHtml(QuoteDetails quote, (string CompanyName, string Vat, string Cr, string Address, byte[]? Logo) org)
    {
        // Invariant N2 gives comma grouping and two decimals whatever the server culture, for
        // example 1234.5 becomes 1,234.50.
        static string N(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);
        var lines = new StringBuilder();
        decimal beforeTax = 0, taxAmount = 0;
        // Unit prices are treated as tax-inclusive: gross is quantity times price, rounded, and
        // net backs the tax out of it. For example, 2 × 57.50 at 15% gives gross 115.00, net 115 ×
        // 100 / 115 = 100.00 and tax 15.00. The before-tax and tax totals add up these per-line
        // figures, while the grand total shown comes directly from quote.GrandTotal.
        for (var i = 0; i < quote.Lines.Count; i++) { var line = quote.Lines[i]; var gross = Math.Round(line.Quantity * line.UnitPrice, 2); var net = line.TaxPercent == 0 ? gross : Math.Round(gross * 100m / (100 + line.TaxPercent), 2); var tax = gross - net; beforeTax += net; taxAmount += tax; lines.Append($"<tr><td>{i+1}</td><td class='item'>{EscapeHtml(line.ItemName)}<small>{EscapeHtml(line.Barcode)}</small></td><td>{line.Quantity:0.###}</td><td>{N(line.UnitPrice)}</td><td>{line.TaxPercent:0.##}%</td><td>{N(tax)}</td><td>{N(gross)}</td></tr>"); }
        // Embeds the logo as a base64 data URI labelled PNG, so the page needs no external image
        // file. A null or empty logo produces no img element.
        var logo = org.Logo is { Length: > 0 } ? "<img class='logo' src='data:image/png;base64," + Convert.ToBase64String(org.Logo) + "'>" : string.Empty;
        // In this raw string, {{...}} marks an interpolation and single braces are literal CSS.
        // Text from the quote and the organisation passes through EscapeHtml. The date and the N()
        // amounts use the invariant culture.
        return $$"""
<!doctype html><html lang="ar" dir="rtl"><head><meta charset="utf-8"><style>
{{_riyalCss}}
@page{size:A4;margin:12mm}*{box-sizing:border-box}body{font-family:Tahoma,Arial,sans-serif;color:#19342b;font-size:12px;margin:0}
.head{display:flex;justify-content:space-between;gap:14px;align-items:center;border-bottom:3px solid #176b58;padding-bottom:13px}
.company{font-size:20px;font-weight:700}.org{line-height:1.8;color:#52655d}.logo{max-width:110px;max-height:75px;object-fit:contain}
h1{text-align:center;color:#176b58;font-size:25px;margin:18px 0 4px}.subtitle{text-align:center;color:#66776f;margin-bottom:18px}
.meta{display:grid;grid-template-columns:1fr 1fr;gap:8px;margin:12px 0 20px}.meta div{border:1px solid #cedbd4;border-radius:5px;padding:8px}
table{width:100%;border-collapse:collapse;table-layout:fixed}th,td{border:1px solid #b9cec4;padding:8px 5px;text-align:center;vertical-align:top}
th{background:#e5f3ed;color:#164a3a}tr{break-inside:avoid}.item{text-align:right;width:33%;overflow-wrap:anywhere}.item small{display:block;color:#6c7d75;margin-top:4px}
.totals{width:46%;margin:16px 0 0 auto}.totals div{display:flex;justify-content:space-between;border-bottom:1px solid #dae4de;padding:7px}.totals .grand{background:#e5f3ed;font-weight:700;font-size:16px}
.notes{white-space:pre-wrap;margin-top:20px;border:1px solid #dae4de;padding:10px;min-height:48px}
</style></head><body>
<div class="head"><div><div class="company">{{EscapeHtml(org.CompanyName)}}</div><div class="org">السجل التجاري: {{EscapeHtml(org.Cr)}}<br>الرقم الضريبي: {{EscapeHtml(org.Vat)}}<br>{{EscapeHtml(org.Address)}}</div></div>{{logo}}</div>
<h1>عرض سعر</h1><div class="subtitle">Quotation • هذا المستند عرض سعر وليس فاتورة ضريبية</div>
<div class="meta"><div><b>رقم العرض:</b> {{EscapeHtml(quote.QuoteReference)}}</div><div><b>التاريخ:</b> {{quote.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}}</div>
<div><b>العميل:</b> {{EscapeHtml(quote.CustomerName)}}</div><div><b>الجوال:</b> {{EscapeHtml(quote.MobileNo)}} &nbsp; <b>الرقم الضريبي:</b> {{EscapeHtml(quote.TaxNumber)}}</div></div>
<table><thead><tr><th style="width:5%">م</th><th class="item">الصنف / الوصف</th><th style="width:9%">الكمية</th><th style="width:13%">السعر شامل</th><th style="width:10%">نسبة الضريبة</th><th style="width:12%">الضريبة</th><th style="width:13%">الإجمالي</th></tr></thead><tbody>{{lines}}</tbody></table>
<div class="totals"><div><span>قبل الضريبة</span><span>{{N(beforeTax)}} ر.س</span></div><div><span>الضريبة</span><span>{{N(taxAmount)}} ر.س</span></div><div class="grand"><span>الإجمالي</span><span>{{N(quote.GrandTotal)}} ر.س</span></div></div>
<div class="notes"><b>ملاحظات العرض:</b><br>{{EscapeHtml(quote.Notes)}}</div>
</body></html>
""";
    }
    /// <summary>
    /// Null becomes an empty string, so absent fields render blank instead of throwing.
    /// </summary>
    internal static string EscapeHtml(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);
    /// <summary>
    /// Tries the configured path first, then fixed Windows install paths under both Program Files
    /// folders and local application data. It returns the first one that exists, or an empty
    /// string, which makes GenerateAsync return null.
    /// </summary>
    private static string ResolveBrowser(string? configured)
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new[] { configured, Path.Combine(programFiles,"Google\\Chrome\\Application\\chrome.exe"), Path.Combine(programFilesX86,"Google\\Chrome\\Application\\chrome.exe"), Path.Combine(programFiles,"Microsoft\\Edge\\Application\\msedge.exe"), Path.Combine(programFilesX86,"Microsoft\\Edge\\Application\\msedge.exe"), Path.Combine(local,"Microsoft\\Edge\\Application\\msedge.exe") }.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x)) ?? string.Empty;
    }
}
