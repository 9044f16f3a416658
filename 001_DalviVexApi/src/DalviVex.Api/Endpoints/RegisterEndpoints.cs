/*
 * Exposes read-only invoice register reports, passing the {direction} route segment unchanged to
 * IOracleSalesGateway along with the user, the text query, the date range and the optional
 * operation, party, user and activity filters. The list, details and export routes call the same
 * two gateway methods with identical arguments. A filter change must therefore be made in all of
 * them to keep the screen and file results aligned. Export also passes the gateway rows through
 * InvoiceRegisterExportFilter with groupFilters before laying them out as columns.
 */
using DalviVex.Api.Data;

namespace DalviVex.Api;

internal static class RegisterEndpoints
{
    internal static void MapRegisters(WebApplication app)
    {
        // direction, userNo and query are required, while the nullable filters can be omitted and
        // reach the gateway as null.
        app.MapGet("/api/erp/invoice-register/{direction}", async (
            string direction,
            long userNo,
            string query,
            DateTime? from,
            DateTime? to,
            int? operationType,
            long? partyNo,
            long? selectedUserNo,
            long? activityNo,
            IOracleSalesGateway gateway,
            CancellationToken ct) =>
        {
            var rows = await gateway.GetInvoiceRegisterAsync(userNo, direction, query, from, to, operationType, partyNo, selectedUserNo, activityNo, ct);
            return Results.Ok(rows);
        })
        .WithName("GetInvoiceRegisterReport")
        .WithTags("Reports");

        app.MapGet("/api/erp/invoice-register/{direction}/setup", async (
            string direction,
            long userNo,
            IOracleSalesGateway gateway,
            CancellationToken ct) =>
        {
            // Setup data depends on the direction as well as the user, so each direction loads its
            // own lists.
            var setup = await gateway.GetInvoiceRegisterSetupAsync(userNo, direction, ct);
            return Results.Ok(setup);
        })
        .WithName("GetInvoiceRegisterSetup")
        .WithTags("Reports");

        app.MapGet("/api/erp/invoice-register/{direction}/details", async (
            string direction,
            long userNo,
            string query,
            DateTime? from,
            DateTime? to,
            int? operationType,
            long? partyNo,
            long? selectedUserNo,
            long? activityNo,
            IOracleSalesGateway gateway,
            CancellationToken ct) =>
        {
            var rows = await gateway.GetInvoiceRegisterDetailsAsync(userNo, direction, query, from, to, operationType, partyNo, selectedUserNo, activityNo, ct);
            return Results.Ok(rows);
        })
        .WithName("GetInvoiceRegisterDetails")
        .WithTags("Reports");

        // groupFilters and reportMode are non-nullable strings, so both must be supplied even for
        // a summary export.
        app.MapGet("/api/erp/invoice-register/{direction}/export.{format}", async (
            string direction, string format, string reportMode, string groupFilters,
            long userNo, string query, DateTime? from, DateTime? to, int? operationType,
            long? partyNo, long? selectedUserNo, long? activityNo,
            IOracleSalesGateway gateway, TabularExportService export, CancellationToken ct) =>
        {
            // Only "detail", ignoring case, takes the line-level branch, which returns early; any
            // other reportMode falls through to the summary export.
            if (string.Equals(reportMode, "detail", StringComparison.OrdinalIgnoreCase))
            {
                // The raw detail rows and groupFilters go to InvoiceRegisterExportFilter.Detail,
                // and only its result is written out.
                var detailRows = InvoiceRegisterExportFilter.Detail(
                    await gateway.GetInvoiceRegisterDetailsAsync(userNo, direction, query, from, to, operationType, partyNo, selectedUserNo, activityNo, ct),
                    groupFilters);
                var headers = new[] { "رقم العملية", "رقم الفاتورة", "التاريخ", "النوع", "الحساب", "الاسم", "الباركود", "اسم الصنف", "الكمية", "سعر الوحدة قبل الضريبة", "المبلغ قبل الضريبة", "تكلفة الوحدة", "إجمالي التكلفة", "نسبة الضريبة", "الضريبة", "الإجمالي شامل الضريبة", "الربح", "المستخدم", "ملاحظة البيانات" };
                // Each row has nineteen values in the nineteen headers' order, so reordering one
                // list without the other shifts every later column.
                var values = detailRows.Select(x => (IReadOnlyList<object>)
                [
                    x.InvoiceNo, x.ReferenceNo, x.Date.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture), x.OperationName,
                    x.PartyNo, x.PartyName, x.Barcode, x.ItemName, x.Quantity, x.UnitPriceBeforeTax, x.SaleBeforeTax,
                    x.UnitCost, x.TotalCost, x.TaxPercent, x.TaxAmount, x.TotalWithTax, x.Profit, x.UserName, x.DataIssue
                ]).ToList();
                // Only "incoming", in any case, gets the purchases title; any other direction gets
                // the sales title. The file base name keeps the direction as sent, so incoming
                // gives incoming-invoice-details.
                return await Program.ExportTabularAsync(
                    format,
                    direction.Equals("incoming", StringComparison.OrdinalIgnoreCase) ? "تفصيلي سجل المشتريات" : "تفصيلي سجل المبيعات",
                    headers,
                    values,
                    direction + "-invoice-details",
                    export,
                    ct);
            }

            var rows = InvoiceRegisterExportFilter.Summary(
                await gateway.GetInvoiceRegisterAsync(userNo, direction, query, from, to, operationType, partyNo, selectedUserNo, activityNo, ct),
                groupFilters);
            // The party column is labelled supplier for incoming and customer otherwise, using the
            // same case-insensitive test as the titles.
            var partyHeader = direction.Equals("incoming", StringComparison.OrdinalIgnoreCase) ? "المورد" : "العميل";
            var summaryHeaders = new[] { "رقم الفاتورة", "التاريخ", partyHeader, "الرقم الضريبي", "إجمالي الكميات", "الإجمالي قبل الضريبة", "الضريبة", "الإجمالي شامل الضريبة", "ملاحظة البيانات" };
            // Summary rows carry nine values for the nine headers and start with ReferenceNo
            // rather than InvoiceNo.
            var summaryValues = rows.Select(x => (IReadOnlyList<object>)
            [
                x.ReferenceNo, x.Date.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture), x.PartyName, x.TaxNumber,
                x.TotalQuantity, x.NetAmount, x.TaxAmount, x.TotalAmount, x.DataIssue
            ]).ToList();
            return await Program.ExportTabularAsync(
                format,
                direction.Equals("incoming", StringComparison.OrdinalIgnoreCase) ? "إجمالي سجل المشتريات" : "إجمالي سجل المبيعات",
                summaryHeaders,
                summaryValues,
                direction + "-invoices",
                export,
                ct);
        })
        .WithName("ExportInvoiceRegisterReport")
        .WithTags("Reports");
    }
}
