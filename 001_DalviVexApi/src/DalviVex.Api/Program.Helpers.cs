/*
 * Static helpers for the API's endpoints: a loopback check on the caller, a cashier print model
 * that merges saved invoice data with company settings and the trial flag, Arabic header lines and
 * a debt-aging line for account statements, a fixed statement notice, and a dispatcher that
 * returns a table as an Excel or PDF file. The header builder takes the aging text as a parameter,
 * so BuildAgingText runs first and its result is passed in.
 */
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using DalviVex.Api.Contracts;
using DalviVex.Api.Data;

namespace DalviVex.Api;

internal partial class Program
{
    /// <summary>
    /// When the connection has no remote address, the caller counts as not loopback.
    /// </summary>
    internal static bool IsLoopback(HttpContext context) => context.Connection.RemoteIpAddress is not null && IPAddress.IsLoopback(context.Connection.RemoteIpAddress);

    internal static async Task<object?> BuildCashierPrintModelAsync(long saleNo, InvoicePdfService pdfService, PlatformIntegrationService platform, IOracleSalesGateway gateway, bool includeTailoringMeasurements, CancellationToken cancellationToken)
    {
        var invoice = await pdfService.LoadCashierDataAsync(saleNo, cancellationToken);
        // A missing sale yields null rather than an exception, so callers must check for null
        // before rendering.
        if (invoice is null)
        {
            return null;
        }
        var company = await gateway.GetCompanySettingsAsync(cancellationToken);
        // The logo is embedded only when the company setting allows it and the stored bytes are
        // non-empty; otherwise LogoBase64 is null.
        var logo = company.ShowCashierLogo && invoice.CompanyLogo is { Length: > 0 } ? Convert.ToBase64String(invoice.CompanyLogo) : null;
        var qr = InvoicePdfService.BuildQrPngBase64(invoice.QrBase64);
        var isTrial = await platform.IsTrialAsync(cancellationToken);
        // The anonymous object takes its property names from the invoice members, so renaming one
        // changes the serialized field name seen by the client.
        return new { invoice.SaleNo, invoice.Date, invoice.Time, invoice.CustomerName, invoice.CustomerVat, invoice.Mobile, invoice.NetAmount, invoice.TaxAmount, invoice.Discount, invoice.TypeOp, invoice.CompanyName, invoice.CompanyVat, invoice.CompanyCommercialRegister, invoice.CompanyBillNote, invoice.WarehouseReceiptNote, invoice.CompanyAddress, invoice.DocumentNo, invoice.UserName, invoice.CashPaid, invoice.CashReceived, invoice.NetworkPaid, invoice.RestaurantOrderNo, invoice.RestaurantOrderType, invoice.InvoiceNote, invoice.BusinessActivity, Lines = invoice.Lines, invoice.IsTailoring, invoice.TailoringDeliveryDate, invoice.TailoringDeposit, invoice.TailoringLines, IncludeTailoringMeasurements = includeTailoringMeasurements, LogoBase64 = logo, QrPngBase64 = qr, IsTrial = isTrial };
    }

    internal static IReadOnlyList<string> BuildStatementReportletterHeader(CompanySettings company, DateTime from, DateTime to, long accountNo, string accountName, string aging)
    {
        // The first non-blank name wins in the order Arabic, header, English, with a fixed Arabic
        // fallback when all three are blank.
        var companyName = new[] { company.ArabicName, company.HeaderName, company.EnglishName }.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "المؤسسة";
        var address = string.Join(" - ", new[] { company.City, company.Zone, company.Street, company.BuildingNo, company.PostalCode }.Where(v => !string.IsNullOrWhiteSpace(v)));
        var details = new List<string>();
        if (!string.IsNullOrWhiteSpace(company.TaxNo))
        {
            details.Add($"الرقم الضريبي: {company.TaxNo}");
        }
        if (!string.IsNullOrWhiteSpace(company.CommercialRegister))
        {
            details.Add($"السجل التجاري: {company.CommercialRegister}");
        }
        var lines = new List<string> { companyName };
        if (details.Count > 0)
        {
            lines.Add(string.Join("   |   ", details));
        }
        if (!string.IsNullOrWhiteSpace(address))
        {
            lines.Add($"العنوان: {address}");
        }
        // Dates use the invariant culture so the yyyy/MM/dd digits do not vary with server
        // culture; the issue date is the local current day.
        lines.Add($"الحساب: {accountNo} - {accountName}   |   الفترة: {from.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)} إلى {to.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}   |   تاريخ الإصدار: {DateTime.Today.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}");
        lines.Add(aging);
        return lines;
    }

    internal static string BuildAgingText(AccountStatementReport statement, DateTime asOf)
    {
        // A zero closing balance counts as debit. Debits then count as charges and credits as
        // settlements; a credit balance reverses the roles.
        var debitNature = statement.ClosingBalance >= 0;
        var openingOutstanding = debitNature ? Math.Max(0, statement.OpeningBalance) : Math.Max(0, -statement.OpeningBalance);
        var invoices = new List<(DateTime Date, decimal Amount)>();
        if (openingOutstanding > 0)
        {
            invoices.Add((DateTime.MinValue, openingOutstanding));
        }
        invoices.AddRange(statement.Rows.Select(v => (Date: v.Date.Date, Amount: debitNature ? v.Debit : v.Credit)).Where(v => v.Amount > 0));
        var settled = statement.Rows.Sum(v => debitNature ? v.Credit : v.Debit);
        // Settlements are applied in list order, so the opening balance is cleared first, then
        // rows in statement order. Example: opening 200, a 300 debit, and 250 in credits leave 0
        // and 250.
        for (var i = 0; i < invoices.Count && settled > 0; i++)
        {
            var applied = Math.Min(invoices[i].Amount, settled);
            invoices[i] = (invoices[i].Date, invoices[i].Amount - applied); settled -= applied;
        }
        decimal b1, b2, b3, b4, b5; b1 = b2 = b3 = b4 = b5 = 0;
        foreach (var item in invoices.Where(v => v.Amount > 0))
        {
            // The opening balance is always aged 121 days, putting it in the last bucket;
            // future-dated rows clamp to age 0 and fall in the first bucket.
            var age = item.Date == DateTime.MinValue ? 121 : Math.Max(0, (asOf.Date - item.Date).Days);
            if (age <= 30) b1 += item.Amount; else if (age <= 60) b2 += item.Amount; else if (age <= 90) b3 += item.Amount; else if (age <= 120) b4 += item.Amount; else b5 += item.Amount;
        }
        var due = Math.Abs(statement.ClosingBalance);
        var invoicedTotal = b1 + b2 + b3 + b4 + b5;
        // Any part of the closing balance not explained by remaining charges goes to the oldest
        // bucket, so the buckets sum to at least the amount due.
        if (due > invoicedTotal)
        {
            b5 += due - invoicedTotal;
        }
        var label = debitNature ? "مدين" : "دائن";
        return $"أعمار الديون ({label}): 1–30 يوم {b1:N2}   |   31–60 يوم {b2:N2}   |   61–90 يوم {b3:N2}   |   91–120 يوم {b4:N2}   |   أكثر من 120 يوم {b5:N2}";
    }

    internal static string DebtDiscrepancyNotice() => "تنبيه: يُعد هذا الكشف صحيحًا ومعتمدًا ما لم تردنا منكم ملاحظة مكتوبة خلال عشرة (10) أيام من تاريخ استلامه.";

    internal static async Task<IResult> DownloadTableAsync(string format, string title, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<object?>> rows, string fileName, TabularExportService export, CancellationToken ct)
    {
        // Format matching ignores case; any value other than xlsx or pdf returns 400 with a
        // message code, not a file.
        if (format.Equals("xlsx", StringComparison.OrdinalIgnoreCase))
        {
            return Results.File(export.Excel(title, headers, rows), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"{fileName}.xlsx");
        }
        if (format.Equals("pdf", StringComparison.OrdinalIgnoreCase))
        {
            var pdf = await export.PdfAsync(title, headers, rows, ct);
            return Results.File(pdf, "application/pdf", $"{fileName}.pdf");
        }
        return Results.BadRequest(new { message = "SUPPORTED_FORMATS_XLSX_PDF" });
    }
}
