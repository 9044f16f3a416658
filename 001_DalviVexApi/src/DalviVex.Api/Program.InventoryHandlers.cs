/*
 * Inventory HTTP handlers cover reference lists, stock inquiries, warehouse flow, item movements,
 * stock orders, warehouse transfers and stock counts. Most handlers pass their bound parameters to
 * IOracleSalesGateway and wrap the result in Results.Ok or Results.NoContent. Several write
 * handlers first await PlatformIntegrationService.EnsureCanCreateAsync with a feature key, so the
 * gateway is reached only after that check completes. Export handlers load the same gateway data
 * and map each record to an object array whose order matches an Arabic heading list, then pass
 * both to SendTabularExport. Transfer handlers link ReservationPdfService to WhatsApp queuing, and
 * a message is queued only when a PDF path exists.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using DalviVex.Api;
using DalviVex.Api.Contracts;
using DalviVex.Api.Data;
using DalviVex.Api.Services;
using Npgsql;

internal partial class Program
{
    /// <summary>
    /// Saves a reference row for the named form and returns the saved row. The create check comes
    /// first, so an exception from it stops the save before the gateway is called.
    /// </summary>
    internal static async Task<IResult> SaveInventoryReference(string formName, InventoryReferenceSaveRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "inventory.items");
        IReadOnlyList<InventoryReferenceRow>? existingRows;
        // A resource limit applies only when a new "pox" reference is created (no record number,
        // matched case-insensitively). Edits and other forms skip it. For example, with 3 existing
        // "pox" rows the limit is checked as EnsureResourceLimitAsync("WAREHOUSES", 3) before the
        // fourth is saved.
        if (formName.Equals("pox", StringComparison.OrdinalIgnoreCase) && request.No is null)
        {
            existingRows = await gateway.GetInventoryReferencesAsync(request.UserNo, "pox", null, ct);
            IReadOnlyList<InventoryReferenceRow> existingRows2 = existingRows;
            await platform.EnsureResourceLimitAsync("WAREHOUSES", existingRows2.Count, ct);
        }
        InventoryReferenceRow saved = await gateway.SaveInventoryReferenceAsync(formName, request, ct);
        return Results.Ok(saved);
    }

    /// <summary>
    /// Deletion uses the same "inventory.items" gate as saving. On success it returns 204 with no
    /// body and does not return the deleted row.
    /// </summary>
    internal static async Task<IResult> DeleteInventoryReference(string formName, long no, long userNo, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "inventory.items");
        await gateway.DeleteInventoryReferenceAsync(formName, userNo, no, ct);
        return Results.NoContent();
    }

    /// <summary>
    /// Returns the gateway's setup payload for the inquiry form unchanged. No platform check is
    /// applied to this read.
    /// </summary>
    internal static async Task<IResult> GetInventoryInquirySetup(string formName, long userNo, IOracleSalesGateway gateway, CancellationToken ct)
    {
        InventoryInquirySetup payload =
            await gateway.GetInventoryInquirySetupAsync(userNo, formName, ct);

        return Results.Ok(payload);
    }

    /// <summary>
    /// All filters are optional and forwarded as-is, including a null mode and limit, so any
    /// defaults or row caps come from the gateway. ExportInventoryInquiry repeats this exact call,
    /// so screen and export see the same rows.
    /// </summary>
    internal static async Task<IResult> GetInventoryInquiry(
        string formName,
        long userNo,
        long? warehouseNo,
        long? activityNo,
        long? categoryNo,
        string? query,
        DateTime? fromDate,
        DateTime? asOfDate,
        string? mode,
        int? limit,
        IOracleSalesGateway gateway,
        CancellationToken ct)
    {
        IReadOnlyList<InventoryInquiryRow> rows =
            await gateway.GetInventoryInquiryAsync(
                userNo,
                formName,
                warehouseNo,
                activityNo,
                categoryNo,
                query,
                fromDate,
                asOfDate,
                mode,
                limit,
                ct);

        return Results.Ok(rows);
    }

    /// <summary>
    /// The from/to range and the warehouse are passed straight through. Any running balance on the
    /// rows is whatever the gateway computed.
    /// </summary>
    internal static async Task<IResult> GetItemMovements(long userNo, long itemNo, long warehouseNo, DateTime from, DateTime to, IOracleSalesGateway gateway, CancellationToken ct)
    {
        IReadOnlyList<ItemMovementRow> rows = await gateway.GetItemMovementsAsync(userNo, itemNo, warehouseNo, from, to, ct);
        return Results.Ok(rows);
    }

    internal static async Task<IResult> GetWarehouseFlowSetup(long userNo, IOracleSalesGateway gateway, CancellationToken ct)
    {
        WarehouseFlowSetup setup = await gateway.GetWarehouseFlowSetupAsync(userNo, ct);
        return Results.Ok(setup);
    }

    internal static async Task<IResult> GetWarehouseFlow(
        long userNo,
        long warehouseNo,
        DateTime from,
        DateTime to,
        string? direction,
        string? source,
        string? query,
        IOracleSalesGateway gateway,
        CancellationToken ct)
    {
        // A missing direction defaults to "both" and a missing source to "all" before the query.
        // ExportWarehouseFlow uses the same defaults, so an export matches the on-screen report
        // for equal parameters.
        WarehouseFlowReport report = await gateway.GetWarehouseFlowAsync(
            userNo,
            warehouseNo,
            from,
            to,
            direction ?? "both",
            source ?? "all",
            query,
            ct);
        return Results.Ok(report);
    }

    internal static async Task<IResult> ExportWarehouseFlow(
        string format,
        long userNo,
        long warehouseNo,
        DateTime from,
        DateTime to,
        string? direction,
        string? source,
        string? query,
        string? mode,
        IOracleSalesGateway gateway,
        TabularExportService export,
        CancellationToken ct)
    {
        WarehouseFlowReport report = await gateway.GetWarehouseFlowAsync(
            userNo,
            warehouseNo,
            from,
            to,
            direction ?? "both",
            source ?? "all",
            query,
            ct);

        // Mode "summary" (any case) exports one row per item with totals. Any other value,
        // including null, falls through to the per-document detail layout.
        if (string.Equals(mode, "summary", StringComparison.OrdinalIgnoreCase))
        {
            string[] summaryHeadings =
            [
                "رقم الصنف", "الباركود", "اسم الصنف", "الوارد", "المنصرف",
                "الصافي", "تكلفة الوارد", "تكلفة المنصرف", "معدل الحركة %"
            ];
            // Each item becomes nine cells in the same order as summaryHeadings. Changing either
            // list without the other shifts columns in the export.
            List<IReadOnlyList<object?>> summaryRows = report.Items.Select(x => (IReadOnlyList<object?>)new object?[]
            {
                x.ItemNo, x.Barcode, x.ItemName, x.IncomingQuantity, x.OutgoingQuantity,
                x.NetQuantity, x.IncomingCost, x.OutgoingCost, x.MovementRate
            }).ToList();
            // Adds a blank separator row sized to the nine summary columns, between the item rows
            // and the analysis lines.
            summaryRows.Add(new object?[9]);
            foreach (string suggestion in report.Suggestions)
            {
                // Each suggestion becomes its own row, with a fixed label in the first cell and
                // the text in the third (item-name) column. The other cells are left null, keeping
                // the row nine wide.
                summaryRows.Add(new object?[] { "تحليل", null, suggestion, null, null, null, null, null, null });
            }
            return await SendTabularExport(format, $"ملخص حركة المخزن - {report.WarehouseName}", summaryHeadings, summaryRows, "warehouse-flow-summary", export, ct);
        }

        string[] headings =
        [
            "رقم المستند", "التاريخ", "نوع الحركة", "الاتجاه", "رقم الصنف",
            "الباركود", "اسم الصنف", "الوحدة", "الكمية المدخلة", "كمية المخزون",
            "المعامل", "تكلفة الوحدة", "قيمة التكلفة", "سعر المستند",
            "قيمة المستند", "المخزن المقابل", "الجهة", "المستخدم"
        ];
        // Dates use a fixed yyyy/MM/dd invariant-culture format. A direction of exactly "incoming"
        // gets the incoming label, and every other value, including a different case, gets the
        // outgoing label.
        List<IReadOnlyList<object?>> rows = report.Rows.Select(x => (IReadOnlyList<object?>)new object?[]
        {
            x.DocumentNo, x.Date.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture),
            x.OperationName, x.Direction == "incoming" ? "وارد" : "منصرف", x.ItemNo,
            x.Barcode, x.ItemName, x.UnitName, x.EnteredQuantity, x.BaseQuantity,
            x.UnitFactor, x.UnitCost, x.InventoryCost, x.UnitDocumentPrice,
            x.DocumentValue, x.OtherWarehouseName, x.PartyName, x.UserName
        }).ToList();
        return await SendTabularExport(format, $"تفصيلي حركة المخزن - {report.WarehouseName}", headings, rows, "warehouse-flow-details", export, ct);
    }

    /// <summary>
    /// Rows come from CatalogTransferDatabase.ExportImportRowsAsync, already shaped as cell lists,
    /// and are passed through without mapping. Their order must match the ten headings below.
    /// </summary>
    internal static async Task<IResult> ExportMultiUnitItems(string format, long userNo, string? query, IOracleSalesGateway gateway, CatalogTransferDatabase catalog, TabularExportService export, CancellationToken ct)
    {
        IReadOnlyList<IReadOnlyList<object?>> rows = await catalog.ExportImportRowsAsync(query, ct);
        string[] headings =
        [
            "رقم الصنف", "الباركود", "اسم الصنف", "المعامل", "الوحدة",
            "التكلفة قبل الضريبة", "سعر الجملة شامل الضريبة",
            "سعر التجزئة شامل الضريبة", "نسبة الضريبة %", "المجموعة"
        ];
        return await SendTabularExport(format, "الأصناف متعددة الوحدات", headings, rows, "items-multi-unit", export, ct);
    }

    internal static async Task<IResult> ExportInventoryInquiry(string formName, string format, long userNo, long? warehouseNo, long? activityNo, long? categoryNo, string? query, DateTime? fromDate, DateTime? asOfDate, string? mode, int? limit, IOracleSalesGateway gateway, TabularExportService export, CancellationToken ct)
    {
        IReadOnlyList<InventoryInquiryRow> rows = await gateway.GetInventoryInquiryAsync(userNo, formName, warehouseNo, activityNo, categoryNo, query, fromDate, asOfDate, mode, limit, ct);
        // Three layouts are chosen here. "report_makhzone" (case-insensitive) is the control
        // report. "test_item" and "expire_items" (exact match) are plain lists. Every other form
        // is a stock-balance export with an extra sale-value column and a totals row.
        bool reportMakhzone = string.Equals(formName, "report_makhzone", StringComparison.OrdinalIgnoreCase);
        bool stockBalance =
            !reportMakhzone &&
            formName is not "test_item" and not "expire_items";

        // For the control report, mode "sales_report" labels the columns as net quantity and net
        // movement value; any other mode labels them as sales. Non-report forms use generic
        // quantity and value headings.
        string quantityHeading = reportMakhzone
            ? mode == "sales_report" ? "صافي الكمية" : "الكمية المباعة"
            : "الكمية";
        string valueHeading = reportMakhzone
            ? mode == "sales_report" ? "صافي قيمة الحركة" : "قيمة المبيعات"
            : "القيمة";
        List<string> headings =
        [
            "رقم الصنف", "الباركود", "اسم الصنف", "المجموعة",
            quantityHeading, "التكلفة", valueHeading
        ];
        // Stock-balance exports get eleven headings and the other layouts ten. The row arrays
        // built below follow the same split, so the headings and cells stay aligned.
        if (stockBalance)
        {
            headings.Add("قيمة البيع قبل الضريبة");
        }
        // The last heading changes with the mode. Only the control report in "last_sale" mode
        // labels it as stagnation days; every other case labels it as status, while the cell value
        // is Status in both.
        headings.AddRange(["حد الطلب", reportMakhzone ? "آخر تاريخ بيع" : "آخر حركة", reportMakhzone && mode == "last_sale" ? "أيام الركود" : "الحالة"]);

        // A null LastMovementDate is written as an empty string rather than null. The sale-value
        // cell appears only in the stock-balance branch, which matches the optional heading.
        List<IReadOnlyList<object?>> exportRows = rows.Select(x => (IReadOnlyList<object?>)(stockBalance
            ? new object?[] { x.ItemNo, x.Code, x.ItemName, x.CategoryName, x.Quantity, x.Cost, x.Value, x.SaleValue, x.ReorderLevel, x.LastMovementDate?.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture) ?? "", x.Status }
            : new object?[] { x.ItemNo, x.Code, x.ItemName, x.CategoryName, x.Quantity, x.Cost, x.Value, x.ReorderLevel, x.LastMovementDate?.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture) ?? "", x.Status })).ToList();
        // The totals row reads TotalItems, TotalCostValue and TotalSaleValue from the first row
        // only, so those values must be repeated on each row by the gateway. With zero rows no
        // totals row is added. The cost total sits under the value column (seventh cell) and the
        // sale total under the sale-value column (eighth).
        if (stockBalance && rows.Count > 0)
        {
            exportRows.Add(new object?[] { "", "", $"الإجمالي ({rows[0].TotalItems} صنف)", "", "", "", rows[0].TotalCostValue, rows[0].TotalSaleValue, "", "", "" });
        }

        // Only the control report picks a mode-specific title. An unknown or null mode gets the
        // general control title, and all other forms share one inventory title.
        string baseTitle = reportMakhzone
            ? mode switch
            {
                "stagnant" => "تقرير الأصناف الراكدة",
                "least_active" => "تقرير الأصناف الأقل نشاطًا",
                "most_active" => "تقرير أعلى الأصناف مبيعًا",
                "last_sale" => "تقرير آخر بيع وأيام الركود",
                "sales_report" => "تقرير حركة مخزون المبيعات",
                _ => "تقرير رقابة المخزون"
            }
            : "تقرير المخزون";
        string title = baseTitle;
        // The file name base embeds the form and mode. A null mode interpolates as empty text,
        // giving for example "inventory-pox-".
        return await SendTabularExport(format, title, headings, exportRows, $"inventory-{formName}-{mode}", export, ct);
    }

    internal static async Task<IResult> ExportItemMovements(string format, long userNo, long itemNo, long warehouseNo, DateTime from, DateTime to, IOracleSalesGateway gateway, TabularExportService export, CancellationToken ct)
    {
        IReadOnlyList<ItemMovementRow> rows = await gateway.GetItemMovementsAsync(userNo, itemNo, warehouseNo, from, to, ct);
        string[] headings =
        [
            "رقم المستند", "التاريخ", "نوع الحركة", "الكمية", "السعر",
            "التكلفة", "المخزن الآخر", "الجهة", "الرصيد الجاري"
        ];
        // A document number of 0 is exported as an empty cell instead of the number. The other
        // eight values map one-to-one onto the nine headings.
        List<IReadOnlyList<object?>> exportRows = rows.Select(x => (IReadOnlyList<object?>)new object?[] { x.DocumentNo == 0 ? "" : x.DocumentNo, x.Date.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture), x.OperationName, x.Quantity, x.UnitPrice, x.Cost, x.OtherWarehouseNo, x.PartyName, x.RunningBalance }).ToList();
        return await SendTabularExport(format, $"حركة الصنف رقم {itemNo}", headings, exportRows, $"item-{itemNo}-movement", export, ct);
    }

    internal static async Task<IResult> GetItemWarehouseStocks(long itemNo, string? barcode, long userNo, IOracleSalesGateway gateway, CancellationToken ct)
    {
        ItemWarehouseStockReport report = await gateway.GetItemWarehouseStocksAsync(userNo, itemNo, barcode, ct);
        return Results.Ok(report);
    }

    internal static async Task<IResult> PostStockOrder(string kind, StockOrderRequest request, IOracleSalesGateway gateway, CancellationToken ct)
    {
        StockOrderResponse result = await gateway.PostStockOrderAsync(kind, request, ct);
        return Results.Ok(result);
    }

    internal static async Task<IResult> SearchStockOrders(string kind, long userNo, string? query, IOracleSalesGateway gateway, CancellationToken ct)
    {
        IReadOnlyList<StockOrderSearchRow> rows = await gateway.SearchStockOrdersAsync(kind, userNo, query, ct);
        return Results.Ok(rows);
    }

    internal static async Task<IResult> GetStockOrder(string kind, long documentNo, long userNo, IOracleSalesGateway gateway, CancellationToken ct)
    {
        StockOrderDocument document = await gateway.GetStockOrderAsync(kind, userNo, documentNo, ct);
        return Results.Ok(document);
    }

    /// <summary>
    /// The steps run in order. The create check runs first, then the transfer is posted, then its
    /// PDF is generated. The PDF path is looked up only if generation succeeded, and WhatsApp is
    /// queued only if a path was found. A failed PDF still returns 200, with a null Document link
    /// and zero queued.
    /// </summary>
    internal static async Task<IResult> PostWarehouseTransfer(WarehouseTransferRequest request, IOracleSalesGateway gateway, ReservationPdfService pdf, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "inventory.transfer");
        WarehouseTransferResponse result = await gateway.PostWarehouseTransferAsync(request, ct);
        bool created = await pdf.GenerateTransferAsync(result.DocumentNo, ct);
        string? documentPath = created
            ? pdf.GetExistingTransferPath(result.DocumentNo)
            : null;
        int whatsAppQueued = documentPath is null
            ? 0
            : await gateway.QueueWarehouseTransferWhatsAppAsync(
                request.UserNo,
                result.DocumentNo,
                documentPath,
                ct);
        return Results.Ok(new
        {
            result.DocumentNo,
            result.TransferNo,
            result.Date,
            Document = created ? $"/api/erp/warehouse-transfers/{result.DocumentNo}/document.pdf" : null,
            WhatsAppQueued = whatsAppQueued
        });
    }

    internal static async Task<IResult> SearchWarehouseTransfers(long userNo, string? query, DateTime? from, DateTime? to, long? fromWarehouseNo, long? toWarehouseNo, IOracleSalesGateway gateway, CancellationToken ct)
    {
        IReadOnlyList<WarehouseTransferSearchRow> rows = await gateway.SearchWarehouseTransfersAsync(userNo, query, from, to, fromWarehouseNo, toWarehouseNo, ct);
        return Results.Ok(rows);
    }

    internal static async Task<IResult> GetWarehouseTransfer(long documentNo, long userNo, IOracleSalesGateway gateway, CancellationToken ct)
    {
        WarehouseTransferDocument document = await gateway.GetWarehouseTransferAsync(userNo, documentNo, ct);
        return Results.Ok(document);
    }

    /// <summary>
    /// This endpoint is synchronous and only serves an existing file; it never generates one. A
    /// missing file returns 404. The download name is CONVERT{documentNo}.PDF, and range processing
    /// allows partial or resumed downloads.
    /// </summary>
    internal static IResult GetWarehouseTransferDocument(
        long documentNo,
        ReservationPdfService pdf)
    {
        string? path = pdf.GetExistingTransferPath(documentNo);
        return path is null
            ? Results.NotFound()
            : Results.File(Path.GetFullPath(path), "application/pdf", $"CONVERT{documentNo}.PDF", enableRangeProcessing: true);
    }

    /// <summary>
    /// Regenerates the PDF for an existing transfer and queues WhatsApp the same way as
    /// PostWarehouseTransfer. Unlike that handler, a failed generation returns a Problem response
    /// instead of an OK body.
    /// </summary>
    internal static async Task<IResult> GenerateWarehouseTransferDocument(
        long documentNo,
        long userNo,
        ReservationPdfService pdf,
        IOracleSalesGateway gateway,
        CancellationToken ct)
    {
        bool created = await pdf.GenerateTransferAsync(documentNo, ct);
        string? documentPath = created
            ? pdf.GetExistingTransferPath(documentNo)
            : null;
        int whatsAppQueued = documentPath is null
            ? 0
            : await gateway.QueueWarehouseTransferWhatsAppAsync(
                userNo,
                documentNo,
                documentPath,
                ct);
        return created
            ? Results.Ok(new
            {
                Created = true,
                Document = $"/api/erp/warehouse-transfers/{documentNo}/document.pdf",
                WhatsAppQueued = whatsAppQueued
            })
            : Results.Problem("تعذر إنشاء ملف PDF للتحويل المخزني.");
    }

    /// <summary>
    /// Reuses an existing PDF when one is found. The &amp;&amp; short-circuits, so generation runs
    /// only when no path exists. The Problem response is returned only when neither lookup nor
    /// generation produced a path.
    /// </summary>
    internal static async Task<IResult> QueueWarehouseTransferWhatsApp(
        long documentNo,
        long userNo,
        ReservationPdfService pdf,
        IOracleSalesGateway gateway,
        CancellationToken ct)
    {
        string? path = pdf.GetExistingTransferPath(documentNo);
        bool generated = path is null && await pdf.GenerateTransferAsync(documentNo, ct);
        if (generated)
        {
            path = pdf.GetExistingTransferPath(documentNo);
        }
        if (path is null)
        {
            return Results.Problem("تعذر إنشاء ملف PDF للتحويل المخزني.");
        }
        int queued = await gateway.QueueWarehouseTransferWhatsAppAsync(
            userNo,
            documentNo,
            path,
            ct);
        return Results.Ok(new
        {
            Queued = queued,
            Document = $"/api/erp/warehouse-transfers/{documentNo}/document.pdf"
        });
    }

    /// <summary>
    /// Creating, updating and approving counts all share the "inventory.count" gate. The search,
    /// report and pending-count reads below have no platform check.
    /// </summary>
    internal static async Task<IResult> PostStockCount(DalviVex.Api.Contracts.StockCountRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "inventory.count");
        DalviVex.Api.Contracts.StockCountResponse result = await gateway.PostStockCountAsync(request, ct);
        return Results.Ok(result);
    }

    /// <summary>
    /// The count number from the route is passed separately from the request body to the gateway.
    /// The same check as creation runs first.
    /// </summary>
    internal static async Task<IResult> UpdateStockCount(long countNo, DalviVex.Api.Contracts.StockCountRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "inventory.count");
        DalviVex.Api.Contracts.StockCountResponse result = await gateway.UpdateStockCountAsync(countNo, request, ct);
        return Results.Ok(result);
    }

    internal static async Task<IResult> SearchStockCounts(long userNo, long? warehouseNo, string? query, IOracleSalesGateway gateway, CancellationToken ct)
    {
        IReadOnlyList<DalviVex.Api.Contracts.StockCountSearchRow> rows = await gateway.SearchStockCountsAsync(userNo, warehouseNo, query, ct);
        return Results.Ok(rows);
    }

    internal static async Task<IResult> GetStockCountReport(long countNo, long userNo, IOracleSalesGateway gateway, CancellationToken ct)
    {
        DalviVex.Api.Contracts.StockCountReport report = await gateway.GetStockCountReportAsync(userNo, countNo, ct);
        return Results.Ok(report);
    }

    /// <summary>
    /// Returns whatever pending count the gateway reports for this user and warehouse. The result
    /// is passed through without any check.
    /// </summary>
    internal static async Task<IResult> GetPendingStockCount(long userNo, long warehouseNo, IOracleSalesGateway gateway, CancellationToken ct)
    {
        DalviVex.Api.Contracts.PendingStockCount result = await gateway.GetPendingStockCountAsync(userNo, warehouseNo, ct);
        return Results.Ok(result);
    }

    /// <summary>
    /// Approval goes through the "inventory.count" gate, not a separate key. It is awaited before
    /// the gateway so a failing check stops the approval.
    /// </summary>
    internal static async Task<IResult> ApproveStockBalance(DalviVex.Api.Contracts.ApproveStockBalanceRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "inventory.count");
        DalviVex.Api.Contracts.ApproveStockBalanceResponse result = await gateway.ApproveStockBalanceAsync(request, ct);
        return Results.Ok(result);
    }

    /// <summary>
    /// Only the report's lines are exported. The count number, warehouse name and count date (fixed
    /// yyyy/MM/dd format) go into the title instead of the rows, and the count number also sets the
    /// file name base.
    /// </summary>
    internal static async Task<IResult> ExportStockCountReport(long countNo, string format, long userNo, IOracleSalesGateway gateway, TabularExportService export, CancellationToken ct)
    {
        DalviVex.Api.Contracts.StockCountReport report = await gateway.GetStockCountReportAsync(userNo, countNo, ct);
        string[] headings =
        [
            "رقم الصنف", "اسم الصنف", "الباركود", "الوحدة", "المعامل",
            "الكمية المدخلة", "الكمية المخزنية"
        ];
        // Each line supplies seven cells in heading order, with entered and base quantities side
        // by side so the unit factor conversion is visible.
        List<IReadOnlyList<object?>> rows = report.Lines.Select(x => (IReadOnlyList<object?>)new object?[]
        {
            x.ItemNo, x.ItemName, x.Barcode, x.UnitName, x.UnitFactor,
            x.UnitQuantity, x.BaseQuantity
        }).ToList();
        return await SendTabularExport(format, $"محضر الجرد الفعلي رقم {report.CountNo} - {report.WarehouseName} - {report.Date.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture)}", headings, rows, $"stock-count-{report.CountNo}", export, ct);
    }
}
