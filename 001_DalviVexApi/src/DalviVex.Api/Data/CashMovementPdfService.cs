/*
 * Builds a right-to-left Arabic HTML page for a cash movement report and hands it to
 * TabularExportService.HtmlPdfAsync, which turns it into PDF bytes. GenerateAsync picks
 * thermal-receipt or A4 styling from paperSize and writes a header with the company name, date
 * range, warehouse and user. It then appends six titled tables of label/amount rows built by
 * Section and Rows. E and N encode text and format amounts for those rows.
 */
using System.Globalization;
using System.Net;
using Microsoft.AspNetCore.Http;

namespace DalviVex.Api.Data;
using DalviVex.Api.Contracts;
public sealed class CashMovementPdfService
{

    /// <summary>
    /// Used only for the final HTML-to-PDF conversion.
    /// </summary>
    private readonly TabularExportService Export;

    public CashMovementPdfService(TabularExportService export)
    {
        Export = export;
    }

    public Task<byte[]> GenerateAsync(
        CashMovementReport report,
        CompanySettings company,
        DateTime from,
        DateTime to,
        string warehouseName,
        string userName,
        string paperSize,
        CancellationToken ct
    )
    {
        // Thermal layout applies when paperSize is blank, "80mm" or "thermal" in any letter case.
        // Any other value, such as "A4" or "letter", gets the A4 layout.
        var thermal =
            string.IsNullOrWhiteSpace(paperSize)
            || string.Equals(paperSize, "80mm", StringComparison.OrdinalIgnoreCase)
            || string.Equals(paperSize, "thermal", StringComparison.OrdinalIgnoreCase);
        // The thermal rules set an 80 mm page with a 73 mm body and a single block column. The A4
        // rules set a two-column grid in which the summary section spans both columns.
        var css =
            thermal
                ? "@page{size:80mm 244mm;margin:2.5mm 4mm 2.5mm 3mm}html,body{width:73mm;min-height:0;margin:0;padding:0;overflow:hidden}"
                    + "body{font-size:10px}.grid{display:block}.section{margin:0 0 4px}.header{padding-bottom:4px;margin-bottom:5px}"
                    + ".header h1{font-size:16px}.meta{gap:2px 8px}h2{padding:4px}td{padding:3px 5px}"
                : "@page{size:A4 portrait;margin:10mm}body{font-size:13px}.grid{display:grid;grid-template-columns:1fr 1fr;gap:10px}.summary{grid-column:1/-1}";
        // Doubled braces are literal CSS braces inside the interpolated string. The company,
        // warehouse and user text goes through E, and dates use the invariant culture so digits
        // and separators do not depend on server culture.
        var html = new System.Text.StringBuilder($@"<!doctype html><html lang=""ar"" dir=""rtl""><head><meta charset=""utf-8""><style>
{css}
*{{box-sizing:border-box}}body{{font-family:'Segoe UI',Tahoma,Arial,sans-serif;color:#17221e}}.header{{text-align:center;border-bottom:2px solid #315f50;padding-bottom:7px;margin-bottom:9px}}.header h1{{margin:3px}}.meta{{display:flex;flex-wrap:wrap;justify-content:center;gap:5px 18px;color:#46534e}}.section{{border:1px solid #aebbb6;border-radius:7px;overflow:hidden;break-inside:avoid}}h2{{font-size:1.05em;margin:0;padding:7px;background:#dcece5;color:#234b3e}}table{{width:100%;border-collapse:collapse}}td{{padding:6px 8px;border-bottom:1px solid #dde4e1}}td:last-child{{text-align:left;font-weight:700;white-space:nowrap}}tr:last-child td{{border-bottom:0}}.summary h2{{background:#315f50;color:white}}.summary td{{font-size:1.08em}}.footer{{text-align:center;margin-top:8px;color:#66736e;font-size:.85em}}
</style></head><body><header class=""header""><div>{E(company.ArabicName)}</div><h1>تقرير حركة اليوم</h1><div class=""meta""><span>الفترة: {from.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)} - {to.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}</span><span>المخزن: {E(warehouseName)}</span><span>المستخدم: {E(userName)}</span></div></header><main class=""grid"">");
        html.Append(Section("المبيعات", Rows(
            ("مبيعات نقدية", report.CashSales), ("خصم النقدي", report.CashSalesDiscount), ("مبيعات آجلة", report.CreditSales), ("خصم الآجل", report.CreditSalesDiscount), ("صافي المبيعات", report.NetSales))));
        // The returns total is computed here as CashReturns + CreditReturns, leaving out the
        // discount fields. For example, 100 + 40 gives 140 whatever the return discounts are.
        html.Append(Section("المرتجعات", Rows(
            ("مرتجع نقدي", report.CashReturns), ("خصم المرتجع النقدي", report.CashReturnDiscount), ("مرتجع آجل", report.CreditReturns), ("خصم المرتجع الآجل", report.CreditReturnDiscount), ("إجمالي المرتجعات", report.CashReturns + report.CreditReturns))));
        html.Append(Section("التحصيل وطرق الدفع", Rows(
            ("نقد مستلم", report.PaidCash), ("الشبكة", report.Network), ("إجمالي الكاش والشبكة", report.CollectedTotal), ("التبرعات", report.Charities), ("الاستبدال", report.Replacement))));
        html.Append(Section("السندات", Rows(("سندات القبض", report.Receipts), ("سندات الصرف", report.Payments))));
        html.Append(Section("التكاليف", Rows(
            ("تكلفة المبيعات النقدية", report.CashSalesCost), ("تكلفة المبيعات الآجلة", report.CreditSalesCost), ("تكلفة المرتجع النقدي", report.CashReturnCost), ("تكلفة المرتجع الآجل", report.CreditReturnCost), ("صافي تكلفة المبيعات", report.NetSalesCost))));
        // The "summary" class gives this section the dark heading and, on A4, the full grid width.
        html.Append(Section("الخلاصة", Rows(
            ("صافي المبيعات والمرتجعات", report.NetSales), ("صافي تكلفة المبيعات", report.NetSalesCost), ("الربح التقديري", report.EstimatedProfit), ("صافي حركة الصندوق", report.NetCash)), "summary"));
        // The issue time comes from the server's local clock, not from the report period.
        html.Append($"</main><div class='footer'>تاريخ الإصدار: {DateTime.Now.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture)}</div></body></html>");
        // The export task is returned directly without awaiting, and ct is passed through for
        // cancellation.
        return Export.HtmlPdfAsync(html.ToString(), ct);
    }

    /// <summary>
    /// Null becomes "-" before encoding, so missing names still render. Markup such as "&lt;b&gt;"
    /// is shown literally.
    /// </summary>
    internal static string E(string? s) => WebUtility.HtmlEncode(s ?? "-");

    /// <summary>
    /// Formats with two decimals and invariant group separators, so 1234.5 becomes "1,234.50" and
    /// -3 becomes "-3.00".
    /// </summary>
    internal static string N(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Emits one table row per tuple, in argument order, with labels HTML-encoded. An empty call
    /// returns "".
    /// </summary>
    internal static string Rows(params (string label, decimal value)[] rows) =>
        string.Join("", rows.Select(r => $"<tr><td>{WebUtility.HtmlEncode(r.label)}</td><td>{N(r.value)}</td></tr>"));

    /// <summary>
    /// The rows string is inserted unencoded, so it must already be safe HTML such as Rows output.
    /// With the default cls the class attribute ends in a trailing space, which is harmless.
    /// </summary>
    internal static string Section(string title, string rows, string cls = "") =>
        $"<section class='section {cls}'><h2>{WebUtility.HtmlEncode(title)}</h2><table>{rows}</table></section>";
}
