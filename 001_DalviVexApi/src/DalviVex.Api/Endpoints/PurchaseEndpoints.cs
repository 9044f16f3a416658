/*
 * Registers the purchase-invoice and tax-expense HTTP endpoints; each handler takes its body,
 * route or query values and injected services and hands the work to IOracleSalesGateway. Every
 * create, update, status and delete handler first awaits
 * PlatformIntegrationService.EnsureCanCreateAsync with the "purchases.invoice" key, so if that
 * throws, the gateway is never reached; the read, setup and search handlers skip the check.
 * Purchase create and update also start custody PDF generation in the background, and the export
 * route turns search results into header and row lists for Program.ExportTabularAsync.
 */
using DalviVex.Api.Contracts;
using DalviVex.Api.Data;

namespace DalviVex.Api;

internal static class PurchaseEndpoints
{
    internal static void MapPurchases(WebApplication app)
    {
    app.MapPost("/api/purchases", async (PurchaseRequest request, IOracleSalesGateway gateway, InvoicePdfService pdf, PlatformIntegrationService platform, CancellationToken ct) =>
    {
        await platform.EnsureCanCreateAsync(ct, "purchases.invoice");
        // The PDF step below uses the DocumentNo from the gateway's result, not any value from the
        // request.
        var result = await gateway.PostPurchaseAsync(request, ct);
        // Consumption is recorded only after the post returns, so a post that throws is not
        // counted. The key is "purchase:" plus RequestId, so RequestId abc gives purchase:abc.
        await platform.ConsumeOperationAsync("PURCHASE_INVOICE", "purchase:" + request.RequestId, ct);
        // Discarding the task lets the response return without waiting for the PDF.
        // CancellationToken.None keeps the generation from being cancelled when the client's
        // request ends.
        _ = Task.Run(() => pdf.GeneratePurchaseCustodyAsync(result.DocumentNo, CancellationToken.None));
        return Results.Ok(result);
    })
    .WithName("CreatePurchase")
    .WithTags("Commerce");

    // The response echoes the route number and the request's Confirmed flag rather than re-reading
    // the stored row.
    app.MapPut("/api/purchases/{purchaseNo:long}/status", async (long purchaseNo, PurchaseStatusRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
    {
        await platform.EnsureCanCreateAsync(ct, "purchases.invoice");
        await gateway.SetPurchaseStatusAsync(purchaseNo, request, ct);
        return Results.Ok(new { purchaseNo, confirmed = request.Confirmed });
    })
    .WithName("SetPurchaseStatus")
    .WithTags("Commerce");

    // userNo is not in the route template, so minimal API binding reads it from the query string.
    // Because it is a non-nullable long, a request without it is rejected before the handler runs.
    app.MapGet("/api/purchases/{purchaseNo:long}", async (
        long purchaseNo,
        long userNo,
        IOracleSalesGateway gateway,
        CancellationToken ct) =>
    {
        var document = await gateway.GetPurchaseAsync(purchaseNo, userNo, ct);
        // A null document from the gateway becomes 404, and anything else is returned as 200.
        return document is null ? Results.NotFound() : Results.Ok(document);
    })
    .WithName("GetPurchaseDocument")
    .WithTags("Commerce");

    app.MapPut("/api/purchases/{purchaseNo:long}", async (long purchaseNo, PurchaseRequest request, IOracleSalesGateway gateway, InvoicePdfService pdf, PlatformIntegrationService platform, CancellationToken ct) =>
    {
        await platform.EnsureCanCreateAsync(ct, "purchases.invoice");
        var result = await gateway.UpdatePurchaseAsync(purchaseNo, request, ct);
        // Update regenerates the custody PDF the same way create does, but records no operation
        // consumption.
        _ = Task.Run(() => pdf.GeneratePurchaseCustodyAsync(result.DocumentNo, CancellationToken.None));
        return Results.Ok(result);
    })
    .WithName("UpdatePurchase")
    .WithTags("Commerce");

    app.MapDelete("/api/purchases/{purchaseNo:long}", async (long purchaseNo, long userNo, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
    {
        await platform.EnsureCanCreateAsync(ct, "purchases.invoice");
        await gateway.DeletePurchaseAsync(purchaseNo, userNo, ct);
        return Results.Ok(new { deleted = true, purchaseNo });
    })
    .WithName("DeletePurchase")
    .WithTags("Commerce");

    app.MapGet("/api/purchases/setup", async (long userNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    {
        var setup = await gateway.GetPurchaseSetupAsync(userNo, ct);
        return Results.Ok(setup);
    })
    .WithName("GetPurchaseSetup")
    .WithTags("Commerce");

    app.MapGet("/api/tax-expenses/setup", async (long userNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    {
        var setup = await gateway.GetTaxExpenseSetupAsync(userNo, ct);
        return Results.Ok(setup);
    })
    .WithName("GetTaxExpenseSetup")
    .WithTags("Commerce");

    app.MapPost("/api/tax-expenses", async (TaxExpenseRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
    {
        // Tax-expense writes reuse the "purchases.invoice" key, so a single check gates both
        // document kinds.
        await platform.EnsureCanCreateAsync(ct, "purchases.invoice");
        var result = await gateway.PostTaxExpenseAsync(request, ct);
        return Results.Ok(result);
    })
    .WithName("CreateTaxExpense")
    .WithTags("Commerce");

    app.MapGet("/api/tax-expenses/{documentNo:long}", async (
        long documentNo,
        long userNo,
        IOracleSalesGateway gateway,
        CancellationToken ct) =>
    {
        var document = await gateway.GetTaxExpenseAsync(documentNo, userNo, ct);
        return document is null ? Results.NotFound() : Results.Ok(document);
    })
    .WithName("GetTaxExpense")
    .WithTags("Commerce");

    app.MapPut("/api/tax-expenses/{documentNo:long}", async (long documentNo, TaxExpenseRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
    {
        await platform.EnsureCanCreateAsync(ct, "purchases.invoice");
        var result = await gateway.UpdateTaxExpenseAsync(documentNo, request, ct);
        return Results.Ok(result);
    })
    .WithName("UpdateTaxExpense")
    .WithTags("Commerce");

    app.MapDelete("/api/tax-expenses/{documentNo:long}", async (long documentNo, long userNo, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
    {
        await platform.EnsureCanCreateAsync(ct, "purchases.invoice");
        await gateway.DeleteTaxExpenseAsync(documentNo, userNo, ct);
        return Results.Ok(new { deleted = true, documentNo });
    })
    .WithName("DeleteTaxExpense")
    .WithTags("Commerce");

    // Every filter except userNo is nullable, so each can be omitted and reaches the gateway as
    // null.
    app.MapGet("/api/tax-expenses/search", async (
        long userNo,
        DateTime? from,
        DateTime? to,
        long? supplierNo,
        long? expenseAccountNo,
        int? paymentType,
        string? query,
        IOracleSalesGateway gateway,
        CancellationToken ct) =>
    {
        var rows = await gateway.SearchTaxExpensesAsync(userNo, from, to, supplierNo, expenseAccountNo, paymentType, query, ct);
        return Results.Ok(rows);
    })
    .WithName("SearchTaxExpenses")
    .WithTags("Commerce");

    // The format is the route segment after "export.", so export.xlsx yields xlsx. reportMode has
    // no default and must be present.
    app.MapGet("/api/tax-expenses/search/export.{format}", async (
        string format,
        string reportMode,
        long userNo,
        DateTime? from,
        DateTime? to,
        long? supplierNo,
        long? expenseAccountNo,
        int? paymentType,
        string? query,
        IOracleSalesGateway gateway,
        TabularExportService export,
        CancellationToken ct) =>
    {
        // Only "detail", in any letter case, selects the line-level report; every other value
        // falls to the summary branch.
        if (string.Equals(reportMode, "detail", StringComparison.OrdinalIgnoreCase))
        {
            var details = await gateway.SearchTaxExpenseDetailsAsync(userNo, from, to, supplierNo, expenseAccountNo, paymentType, query, ct);
            var headers = new[] { "رقم العملية", "رقم التوريد", "التاريخ", "طريقة السداد", "المورد", "فاتورة المورد", "حساب المصروف", "رقم الصنف", "الباركود", "البيان", "قبل الضريبة", "نسبة الضريبة", "الضريبة", "الإجمالي" };
            // Values are matched to headers by position, so each row must keep the fourteen
            // headers' order. The expense account number and name share one cell as "number -
            // name".
            var values = details.Select(x => (IReadOnlyList<object>)
            [
                x.DocumentNo, x.SequenceNo, x.Date.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture), x.PaymentName,
                x.SupplierName, x.InvoiceNo, $"{x.ExpenseAccountNo} - {x.ExpenseAccountName}", x.ItemNo, x.Barcode, x.Description,
                x.AmountBeforeTax, x.TaxPercent, x.TaxAmount, x.TotalAmount
            ]).ToList();
            return await Program.ExportTabularAsync(format, "تفصيلي المصروفات الضريبية", headers, values, "tax-expenses-detail", export, ct);
        }
        else
        {
            var rows = await gateway.SearchTaxExpensesAsync(userNo, from, to, supplierNo, expenseAccountNo, paymentType, query, ct);
            var headers = new[] { "رقم العملية", "رقم التوريد", "التاريخ", "طريقة السداد", "المورد", "فاتورة المورد", "حساب المصروف", "قبل الضريبة", "الضريبة", "الإجمالي" };
            // Summary rows use NetAmount for the before-tax column and carry ten values for the
            // ten headers. Dates use the invariant culture as yyyy/MM/dd, so the output does not
            // depend on the server's locale.
            var values = rows.Select(x => (IReadOnlyList<object>)
            [
                x.DocumentNo, x.SequenceNo, x.Date.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture), x.PaymentName,
                x.SupplierName, x.InvoiceNo, $"{x.ExpenseAccountNo} - {x.ExpenseAccountName}", x.NetAmount, x.TaxAmount, x.TotalAmount
            ]).ToList();
            return await Program.ExportTabularAsync(format, "تقرير المصروفات الضريبية", headers, values, "tax-expenses", export, ct);
        }
    })
    .WithName("ExportTaxExpenses")
    .WithTags("Commerce");
    }
}
