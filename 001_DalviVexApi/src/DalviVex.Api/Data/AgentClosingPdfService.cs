/*
 * Renders an agent's closing details as HTML and turns that page into PDF bytes by running a
 * headless browser on a temporary file. GenerateAsync picks one of two HTML builders from the
 * paper argument and writes the page into a new per-call temporary folder. It then tries two
 * headless modes in turn until one leaves a non-empty PDF. Both builders share the H, Cell and
 * ThermalRow helpers, which HTML-encode text and format amounts with two decimals. The temporary
 * folder, browser profiles included, is deleted whether or not conversion succeeds.
 */
using System.Diagnostics; using System.Globalization; using System.Net; using System.Text;
namespace DalviVex.Api.Data;
using DalviVex.Api.Contracts;

/// <summary>
/// Each call works in its own GUID-named temporary folder, so calls do not share HTML, PDF or
/// profile files.
/// </summary>
public sealed class AgentClosingPdfService(Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    /// <summary>
    /// Read once at construction; when the setting is absent it falls back to a fixed Windows
    /// install path.
    /// </summary>
    private readonly string _browserPath=configuration["Reports:BrowserExecutable"] ?? @"C:\Program Files\Google\Chrome\Application\chrome.exe";

    /// <summary>
    /// Any paper value other than "thermal" (case-insensitive) selects the A4 layout. A missing
    /// browser, a failed start or no usable PDF from either mode throws InvalidOperationException
    /// with a code-like message; caller cancellation surfaces as OperationCanceledException.
    /// </summary>
    public async Task<byte[]> GenerateAsync(AgentClosingDetails x,CancellationToken ct,string paper="a4")
    {
        // Checked before any folder is created, so a missing browser leaves nothing to clean up.
        if(!File.Exists(_browserPath)) throw new InvalidOperationException("PDF_BROWSER_NOT_FOUND");
        var root=Path.Combine(Path.GetTempPath(),"pritezo-agent-closing",Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
        var html=Path.Combine(root,"closing.html"); var pdf=Path.Combine(root,"closing.pdf");
        try
        {
            // Written as UTF-8 without a byte-order mark; the meta charset tag in both templates
            // tells the browser how the Arabic text is encoded.
            await File.WriteAllTextAsync(html, paper.Equals("thermal",StringComparison.OrdinalIgnoreCase)?BuildThermalHtml(x):BuildHtml(x),new UTF8Encoding(false),ct);
            var errors=new List<string>();
            // The new headless mode is tried first and the old one is the fallback. The loop stops
            // at the first non-empty PDF, and each failed mode adds one entry to errors.
            foreach(var headlessMode in new[]{"--headless=new","--headless=old"})
            {
                // Removes any partial file left by the previous mode, so the size checks below
                // judge only this attempt.
                if(File.Exists(pdf)) File.Delete(pdf);
                // Each mode gets its own user-data directory, profile-new or profile-old, so the
                // second run does not start from the first run's profile.
                var profile=Path.Combine(root,"profile-"+headlessMode.Replace("--headless=",string.Empty));
                var startInfo=new ProcessStartInfo{FileName=_browserPath,UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardError=true};
                startInfo.ArgumentList.Add(headlessMode); startInfo.ArgumentList.Add("--no-sandbox"); startInfo.ArgumentList.Add("--disable-gpu"); startInfo.ArgumentList.Add("--disable-dev-shm-usage"); startInfo.ArgumentList.Add("--no-pdf-header-footer"); startInfo.ArgumentList.Add("--allow-file-access-from-files"); startInfo.ArgumentList.Add($"--user-data-dir={profile}");
                startInfo.ArgumentList.Add($"--print-to-pdf={pdf}"); startInfo.ArgumentList.Add(new Uri(html).AbsoluteUri);
                using var process=Process.Start(startInfo) ?? throw new InvalidOperationException("PDF_ENGINE_DID_NOT_START");
                // Stderr is read from the start, alongside the wait, so the pipe keeps draining
                // while the process runs; the text is used only if this mode fails.
                var errorTask=process.StandardError.ReadToEndAsync(ct);
                // The linked source fires on caller cancellation or after 60 seconds, whichever
                // comes first.
                using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(60));
                // The filter below handles only the 60-second timeout. When the caller's token
                // fired, the exception propagates out and the finally block still deletes the
                // folder.
                try { await process.WaitForExitAsync(timeout.Token); }
                catch(OperationCanceledException) when(!ct.IsCancellationRequested)
                {
                    // Kills the whole process tree and ignores any failure, such as the process
                    // having already exited, then moves on to the next mode.
                    try{process.Kill(true);}catch{}
                    errors.Add(headlessMode+": timeout"); continue;
                }
                // The file may finish appearing after the process exits. The loop polls up to 40
                // times at 250 ms, about 10 seconds, and stops as soon as the file exists with
                // non-zero length.
                for(var attempt=0;attempt<40 && (!File.Exists(pdf) || new FileInfo(pdf).Length==0);attempt++) await Task.Delay(250,ct);
                if(File.Exists(pdf)&&new FileInfo(pdf).Length>0)break;
                // Records this mode's stderr text so the final error lists why each mode failed.
                errors.Add(headlessMode+": "+await errorTask);
            }
            // Reached after both modes fail; the message joins entries such as "--headless=new:
            // timeout" with " | ".
            if(!File.Exists(pdf)||new FileInfo(pdf).Length==0) throw new InvalidOperationException("PDF_FILE_NOT_CREATED: "+string.Join(" | ",errors));
            // The bytes are read before the finally block deletes the folder.
            return await File.ReadAllBytesAsync(pdf,ct);
        }
        finally { try{Directory.Delete(root,true);}catch{} }
    }
    private static string BuildHtml(AgentClosingDetails x)
    {
        // GroupBy keeps the order in which operation types first appear, so the sections follow
        // the order of x.Operations.
        var groups=x.Operations.GroupBy(o=>o.OperationType).ToList();
        // A zero or negative target year or month falls back to the closing date's value, each one
        // independently.
        var targetYear=x.TargetYear>0?x.TargetYear:x.Date.Year; var targetMonth=x.TargetMonth>0?x.TargetMonth:x.Date.Month;
        var targetDaysInMonth=DateTime.DaysInMonth(targetYear,targetMonth);
        // The day is clamped into the target month. For example, closing day 31 against a 30-day
        // month counts as day 30 and leaves 0 remaining days.
        var currentDay=Math.Clamp(x.Date.Day,1,targetDaysInMonth); var remainingDays=Math.Max(0,targetDaysInMonth-currentDay);
        // Example: day 20 of a 30-day month leaves 10 days, so 5000 remaining gives 500 per day.
        // On the last day the whole remaining amount is shown instead of dividing by zero.
        var dailyRequired=remainingDays==0?x.TargetRemaining:x.TargetRemaining/remainingDays;
        var noticeTitle=x.GuidanceTitle; var noticeMessage=x.GuidanceMessage; var noticeLevel=x.GuidanceLevel;
        // The A4 template is right-to-left; the reservation, receipt and return classes give each
        // section's table header its own colour.
        var html=new StringBuilder("<!doctype html><html dir=\"rtl\"><head><meta charset=\"utf-8\"><style>\n@page{size:A4 portrait;margin:8mm}*{box-sizing:border-box}body{font-family:Arial,\"Tahoma\",sans-serif;color:#18211e;margin:0;font-size:10px;direction:rtl}\n.title{text-align:center;font-size:18px;font-weight:700;color:#165d4b;margin:0 0 5px}.sub{text-align:center;color:#5d6c66;margin-bottom:7px}\n.summary{border:1px solid #80928b;padding:7px;display:grid;grid-template-columns:repeat(4,1fr);gap:5px;margin-bottom:7px}.cell{display:flex;justify-content:space-between;border:1px solid #cbd6d2;padding:5px;background:#fbfdfc}.cell b{font-size:11px}.target{border:1px solid #b8c7c1;padding:7px;margin-bottom:7px;background:#f5faf8}.target-grid{display:grid;grid-template-columns:repeat(5,1fr);gap:5px}.metric{text-align:center;border:1px solid #d2ddd9;background:white;padding:5px}.metric strong{display:block;font-size:13px;color:#165d4b;margin-top:2px}.bar{height:8px;background:#dfe8e4;border-radius:8px;margin:6px 0;overflow:hidden}.fill{height:100%;background:#2f8069}.notice{padding:11px 14px;border-radius:7px;border:2px solid currentColor;text-align:center;font-size:16px;font-weight:700;line-height:1.6}.notice strong{display:block;font-size:19px;margin-bottom:2px}.good{background:#e4f5ed;color:#145b45}.warn{background:#fff0dc;color:#8b4a00}.danger{background:#ffe2e2;color:#9d1d1d}.neutral{background:#eef2f1;color:#53615c}\nh3{font-size:11px;margin:7px 0 3px;border-right:4px solid #165d4b;padding:2px 6px;color:#165d4b}table{width:100%;border-collapse:collapse;table-layout:fixed;margin-bottom:5px;page-break-inside:auto}thead{display:table-header-group}tr{page-break-inside:avoid}th,td{border:1px solid #77847f;padding:3px 4px;text-align:right;overflow-wrap:anywhere}th{background:#d9ff79;color:#17211d;text-align:center}.reservation th{background:#f2b5ef}.receipt th{background:#83bdf0}.return th{background:#ffe56b}.amount{text-align:left;font-variant-numeric:tabular-nums}.total td{font-weight:bold;background:#edf4f1}.footer{margin-top:5px;border-top:1px solid #8c9b95;padding-top:4px;color:#5c6964;text-align:center}\n</style></head><body>");
        html.Append($"<div class='title'>تقرير تقفيل يومية المندوب</div><div class='sub'>{H(x.UserName)} — رقم الإقفال {x.ClosingNo} — {x.Date.ToString("yyyy/MM/dd HH:mm",CultureInfo.InvariantCulture)}</div>");
        html.Append("<section class='summary'>");
        // Net credit and total collection are computed here rather than read from x: net credit is
        // credit sales minus credit returns, and total collection is cash plus network.
        Cell(html,"المبيعات الآجلة",x.CreditSales); Cell(html,"مرتجع الآجل",x.CreditReturns); Cell(html,"صافي الآجل",x.CreditSales-x.CreditReturns); Cell(html,"المبيعات النقدية",x.CashSales); Cell(html,"المحصل كاش",x.CashCollected); Cell(html,"المحصل شبكة",x.NetworkSales); Cell(html,"مرتجع النقدي",x.CashReturns); Cell(html,"مرتجع الآجل",x.CreditReturns); Cell(html,"حجز الكميات",x.Reservations); Cell(html,"سندات القبض",x.NetReceipts); Cell(html,"إجمالي التحصيل",x.CashCollected+x.NetworkSales); Cell(html,"النقدية المطلوب تسليمها",x.CashTotal);
        html.Append("</section>");
        // Only the bar width is clamped. A value of 130 draws a full bar while the metric still
        // shows 130.0%. Invariant culture keeps a dot as the decimal separator in the CSS value.
        var percentWidth=Math.Clamp(x.TargetPercent,0,100).ToString(CultureInfo.InvariantCulture);
        // GuidanceLevel becomes a class name matched by the good, warn, danger and neutral styles;
        // the title and message pass through H.
        html.Append($"<section class='target'><div class='target-grid'><div class='metric'>الهدف الشهري<strong>{x.MonthlyTarget:N2}</strong></div><div class='metric'>المنجز<strong>{x.MonthlyAchieved:N2}</strong></div><div class='metric'>نسبة الإنجاز<strong>{x.TargetPercent:N1}%</strong></div><div class='metric'>المتبقي<strong>{x.TargetRemaining:N2}</strong></div><div class='metric'>المطلوب يوميًا<strong>{dailyRequired:N2}</strong></div></div><div class='bar'><div class='fill' style='width:{percentWidth}%'></div></div><div class='notice {noticeLevel}'><strong>{H(noticeTitle)}</strong>{H(noticeMessage)}</div></section>");
        foreach(var group in groups)
        {
            // Picks the header colour from substrings of the type name, checked in order:
            // reservation, then receipt, then return. Any other type gets no class and keeps the
            // default header colour.
            var kind=group.Key.Contains("حجز")?"reservation":group.Key.Contains("سند")?"receipt":group.Key.Contains("مرتجع")?"return":"";
            html.Append($"<h3>{H(group.Key)} — العدد {group.Count()} — الإجمالي {group.Sum(v=>v.Amount):N2}</h3><table class='{kind}'><thead><tr><th style='width:13%'>رقم المستند</th><th style='width:15%'>التاريخ</th><th>العميل / البيان</th><th style='width:17%'>المبلغ</th></tr></thead><tbody>");
            // Party text is encoded by H; dates use invariant culture, while amounts use the
            // current culture's N2 format.
            foreach(var item in group) html.Append($"<tr><td>{item.DocumentNo}</td><td>{item.Date.ToString("yyyy/MM/dd",CultureInfo.InvariantCulture)}</td><td>{H(item.Party)}</td><td class='amount'>{item.Amount:N2}</td></tr>");
            html.Append($"<tr class='total'><td colspan='3'>إجمالي {H(group.Key)}</td><td class='amount'>{group.Sum(v=>v.Amount):N2}</td></tr></tbody></table>");
        }
        // The footer states the target measure as cash sales plus quantity reservations plus
        // receipt vouchers; this method only displays the target figures it is given.
        html.Append($"<div class='footer'>نطاق الفواتير: {x.FirstRecord} إلى {x.LastRecord} — نطاق السندات: {x.FirstReceipt} إلى {x.LastReceipt}<br>قياس الهدف: المبيعات النقدية + حجوزات الكميات + سندات القبض.</div></body></html>");
        return html.ToString();
    }
    private static string BuildThermalHtml(AgentClosingDetails x)
    {
        // Only each type's name, count and total are kept, so the thermal slip lists no individual
        // documents.
        var groups=x.Operations.GroupBy(o=>o.OperationType).Select(g=>new{Name=g.Key,Count=g.Count(),Total=g.Sum(v=>v.Amount)}).ToList();
        // The page height in millimetres grows with the content so the slip is cut to length. For
        // example, 3 groups plus a guidance message gives 144 + 24 + 20 = 188 mm.
        var height=144+groups.Count*8+(string.IsNullOrWhiteSpace(x.GuidanceMessage)?0:20);
        // The placeholder is replaced with the computed height; the body is 72 mm wide inside an
        // 80 mm page.
        var html=new StringBuilder("<!doctype html><html dir=\"rtl\"><head><meta charset=\"utf-8\"><style>\n@page{size:80mm __PAGE_HEIGHT__mm;margin:2.5mm 5mm 2.5mm 3mm}*{box-sizing:border-box;-webkit-print-color-adjust:exact;print-color-adjust:exact}html,body{width:72mm;min-height:0;margin:0;padding:0;background:#fff;overflow:hidden}body{font-family:Tahoma,Arial,sans-serif;color:#000;font-size:13px;font-weight:600;line-height:1.35;direction:rtl;text-align:right}.title{text-align:center;font-size:20px;font-weight:900;border:2px solid #111;padding:6px 3px}.meta{text-align:center;font-size:14px;font-weight:800;line-height:1.65;margin:6px 0}.section{font-size:14px;font-weight:900;background:#ddd;border:1.5px solid #222;padding:5px 2mm 5px 3px;margin-top:7px;text-align:right}.row{display:flex;justify-content:space-between;align-items:center;gap:5px;border-bottom:1px dashed #555;padding:5px 2mm 5px 2px;min-height:8mm;text-align:right}.row span{flex:1;min-width:0;white-space:normal;overflow-wrap:anywhere;text-align:right}.row strong{flex:0 0 auto;direction:ltr;font-size:14px;font-weight:900}.total{font-size:15px;font-weight:900;border-top:2px solid #111;border-bottom:2px solid #111;margin-top:6px;padding:7px 2mm 7px 2px}.note{text-align:right;line-height:1.5;margin-top:8px;padding-right:2mm;font-size:13px;font-weight:900}.footer{text-align:center;border-top:1px dashed #555;margin-top:9px;padding-top:6px;font-size:11px;font-weight:700}\n</style></head><body>".Replace("__PAGE_HEIGHT__",height.ToString(CultureInfo.InvariantCulture)));
        html.Append($"<div class='title'>ملخص إقفال اليومية</div><div class='meta'>{H(x.UserName)}<br>رقم الإقفال: {x.ClosingNo}<br>{x.Date.ToString("yyyy/MM/dd HH:mm",CultureInfo.InvariantCulture)}</div>");
        html.Append("<div class='section'>ملخص الحركة</div>");
        ThermalRow(html,"المبيعات النقدية",x.CashSales); ThermalRow(html,"المحصل كاش",x.CashCollected); ThermalRow(html,"المحصل شبكة",x.NetworkSales); ThermalRow(html,"المبيعات الآجلة",x.CreditSales); ThermalRow(html,"مرتجع النقدي",x.CashReturns); ThermalRow(html,"مرتجع الآجل",x.CreditReturns); ThermalRow(html,"حجز الكميات",x.Reservations); ThermalRow(html,"صافي سندات القبض",x.NetReceipts);
        // The thermal slip shows NetSales from x, a figure the A4 layout does not display.
        html.Append($"<div class='row total'><span>صافي الحركة</span><strong>{x.NetSales:N2}</strong></div><div class='row total'><span>النقدية المطلوب تسليمها</span><strong>{x.CashTotal:N2}</strong></div>");
        // The documents section is left out entirely when there are no operations.
        if(groups.Count>0)
        {
            html.Append("<div class='section'>المستندات</div>");
            foreach(var group in groups) html.Append($"<div class='row'><span>{H(group.Name)} ({group.Count})</span><strong>{group.Total:N2}</strong></div>");
        }
        // The note appears only when the message has non-whitespace text, which matches the 20 mm
        // added to the height.
        if(!string.IsNullOrWhiteSpace(x.GuidanceMessage)) html.Append($"<div class='note'>{H(x.GuidanceTitle)}<br>{H(x.GuidanceMessage)}</div>");
        html.Append($"<div class='footer'>الفواتير {x.FirstRecord} - {x.LastRecord} | السندات {x.FirstReceipt} - {x.LastReceipt}<br>PRITEZO ERP</div></body></html>");
        return html.ToString();
    }
    private static void ThermalRow(StringBuilder b,string name,decimal value)=>b.Append($"<div class='row'><span>{H(name)}</span><strong>{value:N2}</strong></div>");
    private static void Cell(StringBuilder b,string name,decimal value)=>b.Append($"<div class='cell'><span>{H(name)}</span><b>{value:N2}</b></div>");
    /// <summary>
    /// A null value yields an empty string; numbers and dates are formatted with the current
    /// culture before encoding.
    /// </summary>
    private static string H(object? value)=>WebUtility.HtmlEncode(Convert.ToString(value,CultureInfo.CurrentCulture)??"");
}
