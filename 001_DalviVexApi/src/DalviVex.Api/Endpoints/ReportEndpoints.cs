/*
 * Builds the tobacco sales report for a user over a required from/to range. It returns either JSON
 * with per-item groups and grand totals or a tabular file ending in a totals row. Both routes read
 * the same rows from GetTobaccoSalesReportAsync and compute every total in memory.
 */
using DalviVex.Api.Data;

namespace DalviVex.Api;

internal static class ReportEndpoints
{
    internal static void MapReports(WebApplication app)
    {
        app.MapGet("/api/shisha/tobacco-sales", async (
            long userNo,
            DateTime from,
            DateTime to,
            IOracleSalesGateway gateway,
            CancellationToken ct) =>
        {
            var rows = await gateway.GetTobaccoSalesReportAsync(userNo, from, to, ct);
            // Rows are grouped on item number and name together, then sorted by fee total, highest
            // first. Two rows for item 7 with quantities 2 and 3 give one group with quantity 5.
            var groups = rows.GroupBy(x => new { x.ItemNo, x.ItemName })
                .Select(group => new
                {
                    itemNo = group.Key.ItemNo,
                    itemName = group.Key.ItemName,
                    quantity = group.Sum(x => x.Quantity),
                    saleTotalWithTax = group.Sum(x => x.SaleTotalWithTax),
                    tobaccoFees = group.Sum(x => x.TobaccoFeeTotal)
                })
                .OrderByDescending(x => x.tobaccoFees)
                .ToList();
            // The invoice count uses distinct InvoiceNo values, so several lines on one invoice
            // count once. With no rows, every count and sum is zero.
            return Results.Ok(new
            {
                rows,
                groups,
                invoices = rows.Select(x => x.InvoiceNo).Distinct().Count(),
                totalQuantity = rows.Sum(x => x.Quantity),
                totalSales = rows.Sum(x => x.SaleTotalWithTax),
                totalTobaccoFees = rows.Sum(x => x.TobaccoFeeTotal),
                totalVat = rows.Sum(x => x.VatAmount),
            });
        })
        .WithName("GetTobaccoSalesReport")
        .WithTags("Reports");

        app.MapGet("/api/shisha/tobacco-sales/export.{format}", async (
            string format,
            long userNo,
            DateTime from,
            DateTime to,
            IOracleSalesGateway gateway,
            TabularExportService export,
            CancellationToken ct) =>
        {
            var rows = await gateway.GetTobaccoSalesReportAsync(userNo, from, to, ct);
            var headers = new[] { "رقم الفاتورة", "تاريخ الفاتورة", "العميل", "رقم الصنف", "المنتج", "الباركود", "الكمية", "سعر بيع الوحدة شامل الضريبة", "إجمالي بيع الصنف شامل الضريبة", "رسم التبغ للوحدة", "إجمالي رسوم التبغ", "نسبة القيمة المضافة", "القيمة المضافة", "المستخدم" };
            // Each row has fourteen values matching the fourteen headers, and the first column
            // shows ReferenceNo.
            var values = rows.Select(x => (IReadOnlyList<object>)
            [
                x.ReferenceNo, x.Date.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture), x.CustomerName, x.ItemNo,
                x.ItemName, x.Barcode, x.Quantity, x.UnitPriceWithTax, x.SaleTotalWithTax, x.TobaccoFeePerUnit,
                x.TobaccoFeeTotal, x.VatPercent, x.VatAmount, x.UserName
            ]).ToList();
            // The totals row puts sums under quantity, sale total, tobacco fees and VAT, with
            // empty strings elsewhere to keep fourteen cells. It is added even when there are no
            // rows, and then shows zeros.
            values.Add(
            [
                "الإجمالي", "", "", "", "", "", rows.Sum(x => x.Quantity), "", rows.Sum(x => x.SaleTotalWithTax),
                "", rows.Sum(x => x.TobaccoFeeTotal), "", rows.Sum(x => x.VatAmount), ""
            ]);

            return await Program.ExportTabularAsync(
                format,
                $"تقرير مبيعات منتجات التبغ من {from:yyyy/MM/dd} إلى {to:yyyy/MM/dd} — ضريبة التبغ ١٠٠٪ — فواتير البيع فقط",
                headers,
                values,
                "tobacco-sales",
                export,
                ct);
        })
        .WithName("ExportTobaccoSalesReport")
        .WithTags("Reports");
    }
}
