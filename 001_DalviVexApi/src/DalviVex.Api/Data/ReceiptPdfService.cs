/*
 * Turns one receipt or payment voucher row from PostgreSQL into a PDF file by printing generated
 * HTML with a headless Chrome-family browser. GenerateAsync checks its preconditions, calls
 * LoadAsync for the joined voucher, company and user data, and passes the record to
 * BuildReceiptHtml. It then writes the page to a per-call temp folder and runs the browser to
 * print into the output directory. It polls GetExistingPath until the file appears, and the same
 * method lets callers reuse a PDF already on disk. All settings are read once when the service is
 * built, including the embedded riyal-glyph CSS from ReportFontAssets.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace DalviVex.Api.Data;

/// <summary>
/// Creates printable PDFs for receipt and payment vouchers (S_TYPE 1 and 2).
/// </summary>
public sealed class ReceiptPdfService(
    IConfiguration configuration,
    IWebHostEnvironment environment,
    ILogger<ReceiptPdfService> logger)
{
    /// <summary>
    /// Each value is read once per service instance, so a configuration change only affects
    /// instances created afterwards.
    /// </summary>
    private readonly string _connectionString = configuration["PostgreSQL:ConnectionString"] ??
                                                throw new InvalidOperationException("Oracle connection string is missing.");
    private readonly string _browserPath = configuration["Reports:BrowserExecutable"] ??
                                           @"C:\Program Files\Google\Chrome\Application\chrome.exe";
    /// <summary>
    /// If the directory is empty, GenerateAsync refuses to run, and GetExistingPath combines with
    /// an empty string and looks for a bare file name instead.
    /// </summary>
    private readonly string _outputDirectory = ResolveOutputDirectory(
        configuration["Reports:OutputDirectory"], environment.ContentRootPath);
    private readonly string _saudiRiyalCss = ReportFontAssets.SaudiRiyalCss(environment.ContentRootPath);

    /// <summary>
    /// A relative setting resolves against the content root, not the working directory; for example
    /// "reports" with root /app gives /app/reports.
    /// </summary>
    private static string ResolveOutputDirectory(string? configured, string contentRoot) =>
        string.IsNullOrWhiteSpace(configured)
            ? string.Empty
            : Path.IsPathRooted(configured) ? configured : Path.GetFullPath(configured, contentRoot);

    /// <summary>
    /// A zero-length file counts as missing, so a PDF the browser created but never finished
    /// writing is not returned.
    /// </summary>
    public string? GetExistingPath(long receiptNo)
    {
        var path = Path.Combine(_outputDirectory, $"s{receiptNo}.PDF");
        return File.Exists(path) && new FileInfo(path).Length > 0 ? path : null;
    }

    public async Task<bool> GenerateAsync(long receiptNo, CancellationToken cancellationToken)
    {
        // Fails fast without touching the database when the number is not positive, the browser
        // executable is absent or no output directory is configured.
        if (receiptNo <= 0 || !File.Exists(_browserPath) || string.IsNullOrWhiteSpace(_outputDirectory))
        {
            return false;
        }
        // LoadAsync runs outside the try block, so database errors reach the caller instead of
        // being logged and turned into false.
        var data = await LoadAsync(receiptNo, cancellationToken);
        if (data is null)
        {
            return false;
        }

        Directory.CreateDirectory(_outputDirectory);
        var output = Path.Combine(_outputDirectory, $"s{receiptNo}.PDF");
        // A unique folder per call keeps the HTML and browser profile of concurrent generations
        // apart; the finally block removes it.
        var temp = Path.Combine(Path.GetTempPath(), "dalvivex-receipt", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            var html = Path.Combine(temp, $"{receiptNo}.html");
            await File.WriteAllTextAsync(html, BuildReceiptHtml(data), new UTF8Encoding(false), cancellationToken);
            // The old PDF is removed first so the polling below cannot succeed on a stale file
            // from an earlier run.
            if (File.Exists(output))
            {
                File.Delete(output);
            }
            var start = new ProcessStartInfo
            {
                FileName = _browserPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            start.ArgumentList.Add("--headless=old");
            start.ArgumentList.Add("--no-sandbox");
            start.ArgumentList.Add("--disable-gpu");
            start.ArgumentList.Add("--no-pdf-header-footer");
            // A throwaway profile inside the temp folder keeps the browser from sharing or locking
            // a user profile and is deleted with the folder.
            start.ArgumentList.Add("--user-data-dir=" + Path.Combine(temp, "profile"));
            start.ArgumentList.Add("--print-to-pdf=" + output);
            start.ArgumentList.Add(new Uri(html).AbsoluteUri);
            using var process = Process.Start(start);
            if (process is null)
            {
                return false;
            }
            // On cancellation the whole process tree is killed before rethrowing; the outer catch
            // then logs that exception and returns false.
            try { await process.WaitForExitAsync(cancellationToken); }
            catch (OperationCanceledException) { try { process.Kill(true); process.WaitForExit(); } catch { } throw; }
            // The file can appear after the process exits, so this waits up to 20 × 250 ms, about
            // five seconds, for a non-empty PDF.
            for (var attempt = 0; attempt < 20 && GetExistingPath(receiptNo) is null; attempt++)
            {
                await Task.Delay(250, cancellationToken);
            }
            return GetExistingPath(receiptNo) is not null;
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Failed to create receipt PDF {ReceiptNo}", receiptNo);
            return false;
        }
        finally
        {
            try { Directory.Delete(temp, true); } catch { }
        }
    }

    /// <summary>
    /// Returns null when no voucher with this number exists, its type is not 1 or 2, or S_DELETE is
    /// neither 1 nor null.
    /// </summary>
    private async Task<ReceiptData?> LoadAsync(long receiptNo, CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Left joins keep the voucher even without matching accounts, user or company rows, and
        // COALESCE turns their missing text into empty strings. The user name falls back from
        // U_NAME to US_NAME.
        command.CommandText = """
        SELECT S.S_NO,S.SANAD_NO,S.S_DATE,COALESCE(S.COST,0),COALESCE(S.NOTE,''),S.DAIN,COALESCE(C.T_NAME,''),
               S.MADIN,COALESCE(M.T_NAME,''),COALESCE(U.U_NAME,COALESCE(U.US_NAME,'')),
               COALESCE(A.RE_ARABIC,''),COALESCE(A.VAT_NO,''),COALESCE(A.SEJEL_CO,''),
               COALESCE(A.CITY,'')||' '||COALESCE(A.ZONE,'')||' '||COALESCE(A.STREAT,'')||' '||
               COALESCE(A.BUILDING,'')||' '||COALESCE(A.POSTAL,''),S.S_TYPE
        FROM SANAD S
        LEFT JOIN TYPE_ACCOUNT C ON C.T_NO=S.DAIN
        LEFT JOIN TYPE_ACCOUNT M ON M.T_NO=S.MADIN
        LEFT JOIN USERS U ON U.US_NO=S.USER_NO
        LEFT JOIN AD_REPORT A ON A.ACT_NO=S.ACT_NO
        WHERE S.S_NO=:S AND S.S_TYPE IN(1,2) AND COALESCE(S.S_DELETE,1)=1
        LIMIT 1
        """;
        command.Parameters.Add("S", NpgsqlDbType.Bigint).Value = receiptNo;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }
        // Columns map by position to the record: DAIN and its name become CustomerNo/CustomerName,
        // MADIN and its name become DebitNo/DebitName. The address is trimmed, so if only CITY is
        // set, the trailing separator spaces are dropped.
        return new ReceiptData(
            Convert.ToInt64(reader.GetValue(0).ToString()), Convert.ToInt64(reader.GetValue(1).ToString()),
            Convert.ToDateTime(reader.GetValue(2)), Convert.ToDecimal(reader.GetValue(3).ToString()),
            reader.GetValue(4).ToString() ?? string.Empty, Convert.ToInt64(reader.GetValue(5).ToString()),
            reader.GetValue(6).ToString() ?? string.Empty, Convert.ToInt64(reader.GetValue(7).ToString()),
            reader.GetValue(8).ToString() ?? string.Empty, reader.GetValue(9).ToString() ?? string.Empty,
            reader.GetValue(10).ToString() ?? string.Empty, reader.GetValue(11).ToString() ?? string.Empty,
            reader.GetValue(12).ToString() ?? string.Empty, reader.GetValue(13).ToString()?.Trim() ?? string.Empty,
            Convert.ToInt32(reader.GetValue(14).ToString()));
    }

    /// <summary>
    /// Type 1 is laid out as a receipt and any other loaded type as a payment; the two swap roles.
    /// A receipt names the DAIN account as the party and shows MADIN as the cash account, and a
    /// payment does the reverse.
    /// </summary>
    private string BuildReceiptHtml(ReceiptData value)
    {
        // Only database text goes through this HTML encoder; numbers and the date are formatted
        // directly.
        string H(string text) => WebUtility.HtmlEncode(text);
        var receipt = value.VoucherType == 1;
        var title = receipt ? "سند قبض" : "سند صرف";
        var party = receipt ? value.CustomerName : value.DebitName;
        var verb = receipt ? "استلمنا من" : "صرفنا إلى";
        var cashAccountNo = receipt ? value.DebitNo : value.CustomerNo;
        var cashAccountName = receipt ? value.DebitName : value.CustomerName;
        // An empty or whitespace note is replaced with a fixed default phrase chosen by voucher
        // type.
        var reason = string.IsNullOrWhiteSpace(value.Note) ? (receipt ? "سداد دفعة على الحساب" : "صرف مبلغ") : value.Note;

        // The embedded font CSS goes first so the sar class is defined; the A5 landscape page and
        // break-inside rules keep the voucher on a single sheet. The amount uses invariant N2, so
        // 1234.5 prints as 1,234.50, and the date uses yyyy/MM/dd.
        return $"<!doctype html><html lang=\"ar\" dir=\"rtl\"><head><meta charset=\"utf-8\"><style>\n{_saudiRiyalCss}" +
            "@page{size:A5 landscape;margin:5mm}*{box-sizing:border-box}" +
            "html,body{margin:0;padding:0;width:100%;height:auto}" +
            "body{font-family:Tahoma,Arial,sans-serif;color:#17211d}" +
            ".sheet{border:2px solid #315f4f;border-radius:10px;padding:9px 15px;break-inside:avoid;page-break-inside:avoid;overflow:hidden}" +
            ".company{text-align:center;padding-bottom:5px;border-bottom:3px double #315f4f}.company h1{font-size:20px;margin:0 0 2px;color:#244d40}" +
            ".details{font-size:9px;line-height:1.45;color:#3d4b46}" +
            ".heading{display:flex;align-items:center;justify-content:space-between;margin:7px 0}.title{font-size:22px;font-weight:800;color:#244d40;border-bottom:3px solid #d9a441;padding:0 18px 3px}" +
            ".badge{border:1px solid #8ca69d;border-radius:7px;padding:5px 10px;font-size:11px;background:#f4f8f6}" +
            ".statement{border:1px solid #b8c9c3;border-radius:8px;padding:9px 14px;font-size:15px;line-height:1.75;background:#fbfdfc;break-inside:avoid}" +
            ".line{border-bottom:1px dotted #6d7f78;padding:0 6px;font-weight:bold;color:#173e31}.money{font-size:19px;color:#174f3b;white-space:nowrap}" +
            ".collector{display:flex;justify-content:space-between;gap:12px;margin-top:7px;break-inside:avoid}.collector>div{width:50%;border:1px solid #c4d0cc;border-radius:7px;padding:5px 9px}" +
            ".label{font-size:10px;color:#60716b}.value{font-size:12px;font-weight:bold;margin-top:2px}" +
            ".signatures{display:flex;justify-content:space-around;text-align:center;margin-top:8px;font-size:11px;break-inside:avoid}.signature{width:32%}.signature:after{content:\"\";display:block;border-bottom:1px solid #555;margin-top:15px}" +
            ".footer{text-align:center;margin-top:6px;padding-top:4px;border-top:1px solid #ccd7d3;font-size:8px;color:#66756f}" +
            "</style></head>\n" +
            $"<body><div class=\"sheet\"><div class=\"company\"><h1>{H(value.CompanyName)}</h1>" +
            $"<div class=\"details\">الرقم الضريبي: {H(value.CompanyVat)} &nbsp; | &nbsp; السجل التجاري: {H(value.CompanyRegister)}<br>العنوان: {H(value.CompanyAddress)}</div></div>\n" +
            $"<div class=\"heading\"><div class=\"badge\"><b>رقم السند:</b> {value.Serial}</div><div class=\"title\">{title}</div><div class=\"badge\"><b>التاريخ:</b> {value.Date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}</div></div>\n" +
            $"<div class=\"statement\">{verb}: <span class=\"line\">{H(party)}</span><br>مبلغًا وقدره: <span class=\"line money\">{value.Amount.ToString("N2", CultureInfo.InvariantCulture)} <span class=\"sar\">&#x20C1;</span></span><br>وذلك عن: <span class=\"line\">{H(reason)}</span></div>\n" +
            $"<div class=\"collector\"><div><div class=\"label\">المستخدم</div><div class=\"value\">{H(value.UserName)}</div></div><div><div class=\"label\">حساب النقدية</div><div class=\"value\">{cashAccountNo} - {H(cashAccountName)}</div></div></div>\n" +
            $"<div class=\"signatures\"><div class=\"signature\">توقيع الدافع</div><div class=\"signature\">توقيع المستلم</div></div><div class=\"footer\">رقم الحركة الداخلي: {value.No} &nbsp; | &nbsp; أُصدر إلكترونيًا من PRITEZO ERP — مؤسسة المثال للبرمجيات</div></div></body></html>";
    }

    /// <summary>
    /// Holds one voucher row in the positional order LoadAsync reads; No is the internal S_NO and
    /// Serial the printed SANAD_NO.
    /// </summary>
    private sealed record ReceiptData(
        long No, long Serial, DateTime Date, decimal Amount, string Note,
        long CustomerNo, string CustomerName, long DebitNo, string DebitName, string UserName,
        string CompanyName, string CompanyVat, string CompanyRegister, string CompanyAddress, int VoucherType);
}

/// <summary>
/// Embeds the Saudi riyal glyph font when its TTF is present.
/// </summary>
internal static class ReportFontAssets
{
    /// <summary>
    /// The whole font is inlined as a base64 data URL so the browser needs no extra file access
    /// when printing the temp HTML. When the file is missing the CSS is empty, and the glyph falls
    /// back to the page fonts.
    /// </summary>
    public static string SaudiRiyalCss(string contentRoot)
    {
        var fontPath = Path.Combine(contentRoot, "Assets", "Reports", "SaudiRiyalSymbol.ttf");
        if (!File.Exists(fontPath))
        {
            return string.Empty;
        }
        var base64 = Convert.ToBase64String(File.ReadAllBytes(fontPath));
        return
            "@font-face{font-family:'PRITEZO Saudi Riyal';src:url(data:font/ttf;base64," + base64 +
            ") format('truetype');font-weight:normal;font-style:normal}.sar{font-family:'PRITEZO Saudi Riyal'!important;font-weight:normal}";
    }
}
