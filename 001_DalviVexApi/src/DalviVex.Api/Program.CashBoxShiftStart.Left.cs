/*
 * Configures and runs a minimal-API web host for a point-of-sale backend. It registers singleton
 * services for the PostgreSQL data source, the sales gateway, ZATCA, WhatsApp, PDF and export
 * work, and binds Kestrel to loopback only. Two middlewares rewrite release-download aliases and
 * can replace the request host. It then maps endpoints for cash-box shifts, stock counting,
 * labels, customers, tailoring, sale returns, reservations, receipts and accounting vouchers. Most
 * handlers bind query values or a JSON body, call one IOracleSalesGateway method, and turn a null
 * result into a 404, 400 or 409 problem; several write endpoints first pass a permission key to
 * PlatformIntegrationService.EnsureCanCreateAsync.
 */
using Npgsql;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Net;
using System.Net.Security;
using DalviVex.Api;
using DalviVex.Api.Contracts;
using DalviVex.Api.Data;
using DalviVex.Api.Zatca;
using System.ComponentModel.DataAnnotations;

var builder = WebApplication.CreateBuilder(args);
// Startup stops here with a clear message when the TalreZa connection string is missing or blank,
// before any service that builds a connection from configuration is registered.
if (string.IsNullOrWhiteSpace(builder.Configuration.GetConnectionString("TalreZa")))
    throw new InvalidOperationException("Missing required connection string: TalreZa.");

// DatabaseSettings is read from configuration once, and the same instance is resolved for every
// consumer.
builder.Services.AddSingleton(_ => DatabaseSettings.FromConfiguration(builder.Configuration));
// One NpgsqlDataSource is built for the whole process from configuration plus the resolved
// DatabaseSettings, so all gateway calls draw connections from the same pool.
builder.Services.AddSingleton<NpgsqlDataSource>(sp => NpgsqlDataSource.Create(
    DatabaseSettings.CreateConnectionStringBuilder(builder.Configuration, sp.GetRequiredService<DatabaseSettings>()).ConnectionString));
// The gateway is a singleton, so one PostgresSalesGateway instance serves every concurrent request
// that injects IOracleSalesGateway.
builder.Services.AddSingleton<IOracleSalesGateway, PostgresSalesGateway>();
// ZatcaOptions is created from configuration the first time it is resolved; configuration changes
// made after that are not picked up.
builder.Services.AddSingleton<ZatcaOptions>(_ => ZatcaOptions.FromConfiguration(builder.Configuration));
// The typeof registrations add concrete classes as singletons, and their constructor dependencies
// are resolved from this container on first use.
builder.Services.AddSingleton(typeof(ZatcaInvoiceBuilder));
builder.Services.AddSingleton(typeof(ZatcaService));
builder.Services.AddSingleton(typeof(ZatcaComplianceService));
builder.Services.AddSingleton(typeof(ZatcaWakeSignal));
// WhatsAppOptions follows the same pattern as ZatcaOptions: it is read from configuration once and
// then shared.
builder.Services.AddSingleton<WhatsAppOptions>(_ => WhatsAppOptions.FromConfiguration(builder.Configuration));
builder.Services.AddSingleton(typeof(WhatsAppOperationNotifier));
builder.Services.AddSingleton(typeof(ReservationPdfService));
builder.Services.AddSingleton(typeof(ReceiptPdfService));
builder.Services.AddSingleton(typeof(PurchasePdfService));
builder.Services.AddSingleton(typeof(BarcodeLabelPdfService));
builder.Services.AddSingleton(typeof(DeviceServiceLabelService));
builder.Services.AddSingleton(typeof(TabularExportService));
builder.Services.AddSingleton(typeof(PlatformIntegrationService));
// Lets services read the current HttpContext through IHttpContextAccessor, outside handler
// parameters.
builder.Services.AddHttpContextAccessor();
// The default CORS policy allows a single fixed local origin with any header and method; UseCors
// below applies it to the pipeline.
builder.Services.AddCors(options => options.AddDefaultPolicy(policy => policy.WithOrigins("http://127.0.0.1:3992").AllowAnyHeader().AllowAnyMethod()));
// Adds BigIntegerJsonConverter to the minimal-API serializer, so BigInteger values in request and
// response bodies go through it.
builder.Services.Configure<JsonOptions>(options => { options.SerializerOptions.Converters.Add(new BigIntegerJsonConverter()); });
builder.Services.Configure<KestrelServerOptions>(options =>
{
    // لا يسمع التطبيق على 5001؛ الحركة من 0.0.0.0 وIPv6 أُزيلت تمامًا.
    options.Listen(IPAddress.Loopback, 9542);
    // Kestrel rejects request bodies larger than 10,000,000 bytes (about 10 MB) before they reach
    // a handler.
    options.Limits.MaxRequestBodySize = 10_000_000;
});
var app = builder.Build();
// Rewrites friendly release-download aliases to concrete file paths. Comparisons ignore case and
// the first matching branch wins, so "/API/Releases/Windows/Canonical" becomes the versioned setup
// path.
app.Use(async (context, next) =>
{
    // StartsWithSegments also matches deeper segments, so ".../latest.apk/x" is rewritten as well.
    // The branches below use Equals and rewrite only the exact path.
    if (context.Request.Path.StartsWithSegments("/api/releases/android/latest.apk", StringComparison.OrdinalIgnoreCase))
        context.Request.Path = "/api/releases/android/caltatro-latest-build.apk";
    else if (context.Request.Path.StartsWithSegments("/api/releases/windows/latest.exe", StringComparison.OrdinalIgnoreCase))
        context.Request.Path = "/api/releases/windows/caltatro-pos-setup-v0.1.92-canonical.exe";
    else if (context.Request.Path.Equals("/api/releases/windows/canonical", StringComparison.OrdinalIgnoreCase)
        || context.Request.Path.Equals("/api/releases/windows/setup-v0.1.92", StringComparison.OrdinalIgnoreCase))
        context.Request.Path = "/api/releases/windows/caltatro-pos-setup-v0.1.92-canonical.exe";
    else if (context.Request.Path.Equals("/api/releases/android/build-70504", StringComparison.OrdinalIgnoreCase))
        context.Request.Path = "/api/releases/android/caltatro-build-70504.apk";
    else if (context.Request.Path.Equals("/api/releases/android/legacy-build-7154", StringComparison.OrdinalIgnoreCase))
        context.Request.Path = "/api/releases/android/legacy-backup-build-7154.apk";
    // Control continues with the rewritten path, so later middleware and handlers see the new
    // value; paths that match no branch pass through unchanged.
    await next();
});
// CORS runs after the path rewrite and before the optional host override.
app.UseCors();

// GetValue<bool> returns false when the key is absent, so the host override is off unless
// TrustForwardedHeaders is set to true.
if (app.Configuration.GetValue<bool>("TrustForwardedHeaders"))
{
    // يمنع حجب تغليفة APK عندما يتحقق HTTP أو حراسة أخرى من المضيف الخارجي بعد أن يصل الطلب من Tunnel.
    app.Use(async (context, next) =>
    {
        // Only the first X-Forwarded-Host value is used, with a fixed host as the fallback when
        // the header is absent. The replaced Host is what every later component sees.
        context.Request.Host = HostString.FromUriComponent(context.Request.Headers["X-Forwarded-Host"].FirstOrDefault() ?? "pos.example");
        await next();
    });
}

// 1100.0-->
app.MapGet("/api/cash-box/shift", async (long userNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    Results.Ok(await gateway.GetCashBoxShiftAsync(userNo, ct)));
// Minimal APIs answer 400 before the handler runs when a required non-nullable query value such as
// userNo is missing or not a number.
app.MapGet("/api/cash-box/current-shift", async (long userNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    Results.Ok(await gateway.GetCurrentCashBoxShiftAsync(userNo, ct)));
app.MapGet("/api/cash-box/shift-summary", async (long userNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    {
        // A null summary means there is no closing data for the current shift.
        var summary = await gateway.GetCashBoxShiftSummaryAsync(userNo, ct);
        // A null summary becomes a 404 problem; otherwise the summary is returned with 200.
        return summary == null
            ? Results.Problem("لا توجد بيانات إقفال للحصة الحالية.", statusCode: 404)
            : Results.Ok(summary);
    });
// This endpoint needs both userNo and warehouseNo in the query.
app.MapGet("/api/cash-box/shift-status", async (long userNo, long warehouseNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    Results.Ok(await gateway.GetShiftStatusAsync(userNo, warehouseNo, ct)));
app.MapGet("/api/cash-box/close-shift/preview", async (long userNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    {
        // The gateway returns null when the preview cannot be built.
        var preview = await gateway.PreviewCloseShiftAsync(userNo, ct);
        // A null preview is reported as 400, not 404, because the message tells the user to enter
        // the closing balance first.
        return preview == null ? Results.Problem("أدخل رصيد الإقفال أولًا.", statusCode: 400) : Results.Ok(preview);
    });
// 1100.0<--
// 1100.2-->
app.MapGet("/api/reports/items-stock", async (string format, long userNo, long warehouseNo, IOracleSalesGateway gateway, TabularExportService export, CancellationToken ct) =>
    await GetItemsStockExportAsync(format, userNo, warehouseNo, gateway, export, ct));
// Closing a shift takes a JSON CloseShiftRequest body instead of query values.
app.MapPost("/api/cash-box/close-shift", async (CloseShiftRequest request, IOracleSalesGateway gateway, CancellationToken ct) =>
    {
        // The gateway returns null when the close cannot be completed.
        var response = await gateway.CloseShiftAsync(request, ct);
        // A null close result maps to 409 Conflict, sending the user back to the preview or the
        // transactions screen.
        return response == null ? Results.Problem("ارجع إلى معاينة الإقفال أو شاشة ندب الحركات.", statusCode: 409) : Results.Ok(response);
    });
app.MapPost("/api/cash-box/reopen-shift", async (ReopenShiftRequest request, IOracleSalesGateway gateway, CancellationToken ct) =>
    {
        var response = await gateway.ReopenShiftAsync(request, ct);
        // A null reopen result maps to 404, meaning this device has no closed shift to reopen.
        return response == null ? Results.Problem("لا توجد حصة مقفلة لهذا الجهاز.", statusCode: 404) : Results.Ok(response);
    });
// 1100.2<--

// 1101.2→ العميل: جرد المخزون قبل الإقفال + تصدير Pivot منظم إلى Excel.
app.MapGet("/api/cash-box/shift-counting", async (long userNo, long warehouseNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    Results.Ok(await gateway.GetPendingStockCountAsync(userNo, warehouseNo, ct)));
// The permission check for "inventory.count" is awaited before the count is posted, so the post
// runs only after the check completes; success returns 204 with no body.
app.MapPost("/api/cash-box/shift-counting", async (StockCountPostRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
    { await platform.EnsureCanCreateAsync(ct, "inventory.count"); await gateway.PostStockCountAsync(request, ct); return Results.NoContent(); });
// 1101.2→ العميل: مطابقة دفتري/فعلي وتصدير إلى Excel أو PDF.
app.MapGet("/api/reports/stock-count", async (string format, long userNo, long warehouseNo, string? mode, IOracleSalesGateway gateway, TabularExportService export, CancellationToken ct) =>
{
    // The report reads the same pending-count data as the GET shift-counting endpoint and filters
    // it in memory.
    var counting = await gateway.GetPendingStockCountAsync(userNo, warehouseNo, ct);
    // A missing mode defaults to "all", and matching ignores case through ToLowerInvariant.
    var selectedMode = (mode ?? "all").ToLowerInvariant();
    // Any unknown mode falls through to the full list. A line with Difference -3 is included under
    // "differences" and "shortage" but not under "surplus".
    var lines = (selectedMode switch
    {
        "differences" => counting.Lines.Where(v => v.Difference != 0m),
        "counted" => counting.Lines.Where(v => v.CountedQuantity != 0m),
        "uncounted" => counting.Lines.Where(v => v.CountedQuantity == 0m),
        "shortage" => counting.Lines.Where(v => v.Difference < 0m),
        "surplus" => counting.Lines.Where(v => v.Difference > 0m),
        _ => counting.Lines.AsEnumerable()
    }).ToList();
    // The header order must match the column order of each row built below.
    string[] headers = ["رقم الصنف", "اسم الصنف", "الرصيد الفعلي", "الرصيد الدفتري", "الفرق", "التكلفة", "قيمة الفرق"];
    // The last column is Difference × Cost rounded to 2 places with decimal's default banker's
    // rounding. For example, -3 × 1.255 = -3.765 rounds to -3.76.
    var rows = lines.Select(v => new object?[] { v.ItemNo, v.ItemName, v.CountedQuantity, v.BookQuantity, v.Difference, v.Cost, Math.Round(v.Difference * v.Cost, 2) }).ToList();
    // The title label repeats the same lowercase match, so an unknown mode is labelled as all
    // items, consistent with the filter.
    var stamp = (mode ?? "all").ToLowerInvariant() switch
    {
        "differences" => "الفوارق",
        "counted" => "الأصناف المعدودة",
        "uncounted" => "الأصناف غير المعدودة",
        "shortage" => "العجز",
        "surplus" => "الزيادة",
        _ => "كل الأصناف"
    };
    // The file name uses mode exactly as sent, without lowercasing. "Shortage" therefore gives
    // "stock-count-Shortage" while the filter still applies the shortage rows.
    return await BuildExcelOrPdfAsync(format, $"مطابقة المخزون الدفتري بالفعلي - {stamp} - {counting.WarehouseName}", headers, rows, "stock-count-" + (mode ?? "all"), export, ct);
});
// 1101.2<--

// 1101.4-->
app.MapPost("/api/cash-box/opening-inventory", async (OpeningInventoryRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
    { await platform.EnsureCanCreateAsync(ct, "inventory.items"); var output = await gateway.PostOpeningInventoryAsync(request, ct); return Results.Ok(output); });
// 1101.4<--

// 1100.5-->
app.MapPost("/api/labels", async (BarcodeLabelRequest request, BarcodeLabelPdfService service, CancellationToken ct) =>
    {
        // The generated label result is returned as JSON.
        var response = await service.GenerateAsync(request, ct);
        return Results.Ok(response);
    });
app.MapGet("/api/printers", async (BarcodeLabelPdfService service, CancellationToken ct) => Results.Ok(await service.GetPrintersAsync(ct)));
app.MapGet("/api/labels/{fileName}", (string fileName, BarcodeLabelPdfService service) =>
    {
        var path = service.GetPath(fileName);
        // A ".png" extension, in any case, is served as image/png and everything else as
        // application/pdf; the requested fileName becomes the download name.
        return path == null ? Results.NotFound() : Results.File(path, Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "application/pdf", fileName);
    });
app.MapPost("/api/device-services/labels", async (DeviceServiceRequest request, DeviceServiceLabelService service, CancellationToken ct) =>
    {
        // Device service labels follow the same generate-then-fetch flow as barcode labels.
        var response = await service.ExecuteAsync(request, ct);
        return Results.Ok(response);
    });
app.MapGet("/api/device-services/labels/{fileName}", (string fileName, DeviceServiceLabelService service) =>
    {
        var path = service.GetPath(fileName);
        // Files found by DeviceServiceLabelService are always served as PDF, whatever their
        // extension.
        return path == null ? Results.NotFound() : Results.File(path, "application/pdf", fileName);
    });
// 1100.5<--

// 1099.1→ العميل: شاشة مديونية مستقلة بدل الخلط مع القبض.
app.MapGet("/api/customers/{customerNo:long}/balance", async (
    long customerNo,
    long userNo,
    decimal saleAmount,
    decimal receiptAmount,
    IOracleSalesGateway gateway,
    CancellationToken cancellationToken) =>
{
    // Negative amounts are rejected before the gateway is called, while zero passes, so a balance
    // can be queried with no pending sale or receipt.
    if (saleAmount < 0 || receiptAmount < 0)
        return Results.ValidationProblem(new Dictionary<string, string[]> { ["amount"] = new[] { "Amounts cannot be negative." } });

    // The proposed sale and receipt amounts are passed along with the customer number and user.
    var balance = await gateway.GetCustomerBalanceAsync(userNo, customerNo, saleAmount, receiptAmount, cancellationToken);
    return Results.Ok(balance);
});

app.MapGet("/api/sales/{saleNo:long}/saved", async (
    long saleNo,
    long userNo,
    IOracleSalesGateway gateway,
    CancellationToken cancellationToken) =>
{
    var sale = await gateway.GetSavedSaleAsync(userNo, saleNo, cancellationToken);
    // A missing or disallowed sale returns 404 with a message object rather than a problem
    // document.
    return sale is null
        ? Results.NotFound(new { message = "لم يتم العثور على فاتورة بيع مسموح للمستخدم بعرضها بهذا الرقم." })
        : Results.Ok(sale);
});

// 1090.7->
app.MapGet("/api/customers/{customerNo:long}/tailoring", async (
    long customerNo,
    long userNo,
    IOracleSalesGateway gateway,
    CancellationToken cancellationToken) =>
{
    // Returns the tailoring people stored for this customer as seen by userNo.
    var people = await gateway.GetTailoringPeopleAsync(userNo, customerNo, cancellationToken);
    return Results.Ok(people);
});

app.MapPost("/api/customers/tailoring", async (
    TailoringPersonSaveRequest request,
    IOracleSalesGateway gateway,
    CancellationToken cancellationToken) =>
{
    // Save takes the whole person in the body and returns the stored record.
    var person = await gateway.SaveTailoringPersonAsync(request, cancellationToken);
    return Results.Ok(person);
});

app.MapGet("/api/tailoring/fields", async (
    long userNo,
    bool? includeInactive,
    IOracleSalesGateway gateway,
    CancellationToken cancellationToken) =>
{
    // Only an explicit includeInactive=true includes inactive fields; a missing value or false
    // both give false.
    var fields = await gateway.GetTailoringFieldsAsync(userNo, includeInactive == true, cancellationToken);
    return Results.Ok(fields);
});

app.MapPost("/api/tailoring/fields", async (
    TailoringFieldSaveRequest request,
    IOracleSalesGateway gateway,
    CancellationToken cancellationToken) =>
{
    // Returns the saved field record from the gateway.
    var field = await gateway.SaveTailoringFieldAsync(request, cancellationToken);
    return Results.Ok(field);
});
// 1090.7<-

app.MapGet("/api/sales/{saleNo:long}/returnable", async (
    long saleNo,
    long userNo,
    IOracleSalesGateway gateway,
    CancellationToken cancellationToken) =>
{
    // A null result means there is no sale with this number that the user may return.
    var sale = await gateway.GetReturnableSaleAsync(userNo, saleNo, cancellationToken);
    return sale is null
        ? Results.NotFound(new { message = "لم يتم العثور على فاتورة بيع مسموح للمستخدم بإرجاعها بهذا الرقم." })
        : Results.Ok(sale);
});

app.MapPost("/api/sales/returns", async (
    SaleReturnRequest request,
    IOracleSalesGateway gateway,
    ZatcaWakeSignal zatcaWakeSignal,
    WhatsAppOperationNotifier whatsappNotifier,
    PlatformIntegrationService platform,
    CancellationToken cancellationToken) =>
{
    // The "sales.return" permission is checked before the body is validated.
    await platform.EnsureCanCreateAsync(cancellationToken, "sales.return");
    // The request is rejected when it has no lines or any line has a quantity of zero or less; for
    // example, one line with quantity 0 fails.
    if (request.Lines.Count == 0 || request.Lines.Any(x => x.Quantity <= 0))
        return Results.ValidationProblem(new Dictionary<string, string[]> { ["lines"] = new[] { "أبقِ صنفًا واحدًا على الأقل وحدد كمية مرتجع صحيحة." } });
    try
    {
        // Posting the return comes first, so if it throws, the operation is not consumed and no
        // notification is queued.
        var result = await gateway.PostSaleReturnAsync(request, cancellationToken);
        // The operation is recorded under a key built from RequestId only after the return has
        // been posted.
        await platform.ConsumeOperationAsync("SALE_RETURN", $"sale-return:{request.RequestId}", cancellationToken);
        // The `with` expression copies the result with PdfUrl pointing at the invoice PDF route
        // for the new return number.
        result = result with { PdfUrl = $"/api/sales/{result.ReturnNo}/invoice.pdf" };
        // Pulse signals the ZATCA wake object right after the return is stored.
        zatcaWakeSignal.Pulse();
        // CancellationToken.None keeps the WhatsApp enqueue from being cancelled if the client
        // disconnects at this point.
        await whatsappNotifier.EnqueueAsync("SALE_RETURN", result.ReturnNo, request.UserNo, invoice: true, CancellationToken.None);
        return Results.Ok(result);
    }
    catch (InvalidOperationException ex) when (ex.Message.StartsWith("RETURN_QUANTITY_EXCEEDED:", StringComparison.Ordinal))
    {
        // A message such as "RETURN_QUANTITY_EXCEEDED:1234:5" splits into the item 1234 and the
        // remaining quantity 5. ElementAtOrDefault yields null for a missing part, which prints as
        // empty text.
        var parts = ex.Message.Split(':');
        return Results.ValidationProblem(new Dictionary<string, string[]>
        {
            ["quantity"] = new[] { $"كمية مرتجع الصنف {parts.ElementAtOrDefault(1)} أكبر من المتبقي {parts.ElementAtOrDefault(2)}." }
        });
    }
});
// 1100.1-->
app.MapGet("/api/reservations", async (long userNo, string? query, string? userName, DateTime? from, DateTime? to, IOracleSalesGateway gateway, CancellationToken cancellationToken) =>
{
    // All filters except userNo are optional and passed through as null when absent.
    var rows = await gateway.SearchReservationsAsync(userNo, query, userName, from, to, cancellationToken);
    return Results.Ok(rows);
});

// 1100.3->
app.MapDelete("/api/reservations/{reservationNo:long}", async (long reservationNo, long userNo, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken cancellationToken) =>
{
    // Deleting a reservation requires the "sales.hold" permission before the gateway is called.
    await platform.EnsureCanCreateAsync(cancellationToken, "sales.hold");
    await gateway.DeleteReservationAsync(userNo, reservationNo, cancellationToken);
    return Results.NoContent();
});
// 1100.3<-

// 1097.0-->
app.MapGet("/api/reservations/{reservationNo:long}", async (long reservationNo, long userNo, IOracleSalesGateway gateway, CancellationToken cancellationToken) =>
{
    // A null reservation maps to a bare 404.
    var reservation = await gateway.GetReservationAsync(userNo, reservationNo, cancellationToken);
    return reservation is null ? Results.NotFound() : Results.Ok(reservation);
});
app.MapPut("/api/reservations/{reservationNo:long}", async (long reservationNo, ReservationDraftRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken cancellationToken) =>
{
    // Updates require the same "sales.hold" permission as deletes.
    await platform.EnsureCanCreateAsync(cancellationToken, "sales.hold");
    var result = await gateway.UpdateReservationAsync(reservationNo, request, cancellationToken);
    return Results.Ok(result);
});

app.MapGet("/api/reservations/{reservationNo:long}/document.pdf", (long reservationNo, ReservationPdfService pdfService) =>
{
    // This GET only serves a PDF that already exists and never generates one. Range processing
    // allows partial and resumed downloads.
    var path = pdfService.GetExistingPath(reservationNo);
    return path is not null
        ? Results.File(path, "application/pdf", $"hajz{reservationNo}.pdf", enableRangeProcessing: true)
        : Results.Problem("ملف PDF للحجز لم يجهز بعد.", statusCode: 404);
});

app.MapPost("/api/reservations/{reservationNo:long}/whatsapp-document", async (
    long reservationNo,
    long? userNo,
    ReservationPdfService pdfService,
    IOracleSalesGateway gateway,
    CancellationToken cancellationToken) =>
{
    // A PDF is regenerated on every call, and the path is looked up only when generation reports
    // success.
    var generated = await pdfService.GenerateAsync(reservationNo, cancellationToken);
    var path = generated ? pdfService.GetExistingPath(reservationNo) : null;
    if (path is null)
        return Results.Problem("تعذر إنشاء ملف PDF للحجز.");
    // A missing userNo is passed as 0, and sendNow: false only queues the message.
    var queued = await gateway.QueueReservationWhatsAppAsync(userNo ?? 0, reservationNo, path, cancellationToken, sendNow: false);
    // The response returns the queued count as-is, including zero.
    return Results.Ok(new { pdfUrl = $"/api/reservations/{reservationNo}/document.pdf", queued });
});

app.MapPost("/api/reservations/{reservationNo:long}/whatsapp-document/send-and-wait", async (
    long reservationNo,
    long? userNo,
    ReservationPdfService pdfService,
    IOracleSalesGateway gateway,
    CancellationToken cancellationToken) =>
{
    // An existing PDF is reused, and generation happens only when none exists yet.
    var path = pdfService.GetExistingPath(reservationNo);
    if (path is null)
    {
        var generated = await pdfService.GenerateAsync(reservationNo, cancellationToken);
        if (generated) path = pdfService.GetExistingPath(reservationNo);
    }
    if (path is null)
        return Results.Problem("تعذر إنشاء ملف PDF للحجز.");
    // sendNow: true asks the gateway to send instead of only queueing.
    var queued = await gateway.QueueReservationWhatsAppAsync(userNo ?? 0, reservationNo, path, cancellationToken, sendNow: true);
    // A queued count of zero or less becomes 400, since no valid mobile number was found for the
    // reservation's user or representative.
    return queued > 0
        ? Results.Ok(new { pdfUrl = $"/api/reservations/{reservationNo}/document.pdf", queued })
        : Results.Problem("لم يوجد رقم جوال صالح للمستخدم/المندوب المرتبط بالحجز.", statusCode: 400);
});

app.MapGet("/api/receipts/setup", async (
    long userNo,
    IOracleSalesGateway gateway,
    CancellationToken cancellationToken) =>
{
    var setup = await gateway.GetReceiptSetupAsync(userNo, cancellationToken);
    return Results.Ok(setup);
});

app.MapPost("/api/receipts", async (ReceiptRequest request, IOracleSalesGateway gateway, ReceiptPdfService pdfService, WhatsAppOperationNotifier whatsappNotifier, PlatformIntegrationService platform, CancellationToken cancellationToken) =>
{
    // The permission check runs before the customer and amount are validated.
    await platform.EnsureCanCreateAsync(cancellationToken, "accounting.receipts");
    // Both CustomerNo and Amount must be greater than zero; for example, an amount of 0 is
    // rejected.
    if (request.CustomerNo <= 0 || request.Amount <= 0)
        return Results.ValidationProblem(new Dictionary<string, string[]>
        {
            ["receipt"] = new[] { "اختر العميل وأدخل مبلغ قبض أكبر من صفر." }
        });
    var result = await gateway.PostReceiptAsync(request, cancellationToken);
    // The operation is consumed only after the receipt has been posted successfully.
    await platform.ConsumeOperationAsync("RECEIPT", $"receipt:{request.RequestId}", cancellationToken);
    // PDF generation is started without awaiting it, so the response can come back before the file
    // exists. Until then the GET document route answers 404.
    _ = pdfService.GenerateAsync(result.ReceiptNo, CancellationToken.None);
    // CancellationToken.None keeps the WhatsApp enqueue from being cancelled by a client
    // disconnect.
    await whatsappNotifier.EnqueueAsync("RECEIPT", result.ReceiptNo, request.UserNo, invoice: true, CancellationToken.None);
    result = result with { PdfUrl = $"/api/receipts/{result.ReceiptNo}/document.pdf" };
    return Results.Ok(result);
});

app.MapGet("/api/receipts/{receiptNo:long}/document.pdf", (long receiptNo, ReceiptPdfService pdfService) =>
{
    // Only an existing receipt PDF is served; generating one is left to the POST route below.
    var path = pdfService.GetExistingPath(receiptNo);
    return path is not null
        ? Results.File(path, "application/pdf", $"receipt-{receiptNo}.pdf", enableRangeProcessing: true)
        : Results.Problem("ملف سند القبض لم يجهز بعد.", statusCode: 404);
});

app.MapPost("/api/receipts/{receiptNo:long}/document.pdf", async (long receiptNo, ReceiptPdfService pdfService, CancellationToken cancellationToken) =>
{
    // Regenerates the receipt PDF on demand and returns its URL on success.
    var generated = await pdfService.GenerateAsync(receiptNo, cancellationToken);
    return generated
        ? Results.Ok(new { pdfUrl = $"/api/receipts/{receiptNo}/document.pdf" })
        : Results.Problem("تعذر إنشاء ملف PDF لسند القبض.");
});

// 1099.0->
app.MapGet("/api/accounting/vouchers/setup", async (
    long userNo,
    IOracleSalesGateway gateway,
    CancellationToken ct) =>
{
    var setup = await gateway.GetAccountingVoucherSetupAsync(userNo, ct);
    return Results.Ok(setup);
});

app.MapGet("/api/accounting/accounts", async (
    long userNo,
    string query,
    int voucherType,
    bool debitSide,
    IOracleSalesGateway gateway,
    CancellationToken ct) =>
{
    // query is a non-nullable string, so a request without it is rejected with 400 before the
    // handler runs.
    var rows = await gateway.SearchAccountingAccountsAsync(userNo, query, voucherType, debitSide, ct);
    return Results.Ok(rows);
});

app.MapGet("/api/accounting/account-roots", async (
    long userNo,
    IOracleSalesGateway gateway,
    CancellationToken ct) =>
{
    var setup = await gateway.GetVoucherAccountRootsAsync(userNo, ct);
    return Results.Ok(setup);
});

app.MapGet("/api/accounting/account-root-options", async (
    long userNo,
    string query,
    IOracleSalesGateway gateway,
    CancellationToken ct) =>
{
    // Searches root-account options for the given text on behalf of userNo.
    var rows = await gateway.SearchVoucherAccountRootOptionsAsync(userNo, query, ct);
    return Results.Ok(rows);
});

app.MapPost("/api/accounting/account-roots", async (
    VoucherAccountRootRequest request,
    IOracleSalesGateway gateway,
    CancellationToken ct) =>
{
    // Saves the account-root settings and returns the updated setup.
    var setup = await gateway.SaveVoucherAccountRootsAsync(request, ct);
    return Results.Ok(setup);
});

// 1106.0 -> الاستعلام عن سندات السحب والقبض في شاشة موحدة.
app.MapGet("/api/accounting/vouchers", async (
    long userNo,
    string query,
    IOracleSalesGateway gateway,
    CancellationToken ct) =>
{
    // Receipt and withdrawal vouchers are searched together through one query.
    var rows = await gateway.SearchAccountingVouchersAsync(userNo, query, ct);
    return Results.Ok(rows);
});

app.MapDelete("/api/accounting/vouchers/{voucherNo:long}", async (
    long voucherNo,
    long userNo,
    IOracleSalesGateway gateway,
    PlatformIntegrationService platform,
    CancellationToken ct) =>
{
    // The "accounting.vouchers" permission is checked before the delete.
    await platform.EnsureCanCreateAsync(ct, "accounting.vouchers");
    await gateway.DeleteAccountingVoucherAsync(voucherNo, userNo, ct);
    return Results.Ok(new { message = $"تم حذف السند {voucherNo}." });
});

// 1110.0 -> التحقق من يوزر الأدمن ثم حذف القيد المحاسبي والسند وأصلهما مباشرة.
app.MapDelete("/api/accounting/admin/receipts/{receiptNo:long}", async (
    long receiptNo,
    long userNo,
    IOracleSalesGateway gateway,
    PlatformIntegrationService platform,
    CancellationToken ct) =>
{
    await platform.EnsureCanCreateAsync(ct, "accounting.receipts");
    // Removes the receipt voucher and its accounting entry for this receipt number.
    await gateway.DeleteReceiptVoucherAsync(receiptNo, userNo, ct);
    return Results.Ok(new { message = $"تم حذف سند القبض {receiptNo} وقيده المحاسبي." });
});

app.MapDelete("/api/accounting/admin/withdrawals/{withdrawalNo:long}", async (
    long withdrawalNo,
    long userNo,
    IOracleSalesGateway gateway,
    PlatformIntegrationService platform,
    CancellationToken ct) =>
{
    // Withdrawals use their own "accounting.withdrawals" permission key.
    await platform.EnsureCanCreateAsync(ct, "accounting.withdrawals");
    await gateway.DeleteWithdrawalVoucherAsync(withdrawalNo, userNo, ct);
    return Results.Ok(new { message = $"تم حذف سند السحب {withdrawalNo} وقيده المحاسبي." });
});

// 1110.0 -> معاينة وتصدير السندات النقدية من نفس قائمة بحث الحذف.
app.MapGet("/api/accounting/vouchers/{voucherNo:long}/pdf", async (
    long voucherNo,
    long userNo,
    IOracleSalesGateway gateway,
    ReceiptPdfService pdf,
    CancellationToken ct) =>
{
    // The voucher must be returned for this user before any file is served; a null row ends in
    // 404.
    var row = await gateway.GetAccountingVoucherForActionAsync(userNo, voucherNo, ct);
    if (row is null) return Results.NotFound();
    // The PDF is looked up through ReceiptPdfService with the voucher number, and only an existing
    // file is served.
    var path = pdf.GetExistingPath(voucherNo);
    return path is null
        ? Results.NotFound()
        : Results.File(path, "application/pdf", $"voucher-{voucherNo}.pdf", enableRangeProcessing: true);
});
// 1099.0<-

app.Run();
