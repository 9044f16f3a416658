/*
 * Configures and runs the ASP.NET Core web host for the API. It sets upload limits, JSON date
 * handling, CORS, HTTP clients and singleton services, then builds the app, calls
 * PostgresIdempotencyService.EnsureSchema, ensures a logos folder exists and serves static files
 * ahead of the routes. Most routes are thin minimal-API handlers that take userNo from the query
 * string, delegate to IOracleSalesGateway or a service, and map null results to 404. Many write
 * endpoints first call PlatformIntegrationService.EnsureCanCreateAsync with a feature key, while
 * TabularExportService builds spreadsheets and InvoicePdfService reuses or generates PDFs. The two
 * converters at the end route every JSON DateTime through UtcDateTime.From.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.AspNetCore.DataProtection;
using DalviVex.Api.Contracts;
using DalviVex.Api.Data;
using Npgsql;

// Everything registered on builder must be in place before Build is called further down; the
// service collection cannot change after that.
var builder = WebApplication.CreateBuilder(args);

// 32 * 1024 * 1024 = 33,554,432 bytes. The same cap is given to Kestrel's request body limit and
// to the multipart form limit, so neither rejects a body the other would accept.
const long maxApiUploadBytes = 32 * 1024 * 1024;

if (builder.Environment.IsProduction())
{
    // Removes the default logging providers, so production logs go only to the JSON console
    // provider, whose timestamps are written in UTC.
    builder.Logging.ClearProviders();
    builder.Logging.AddJsonConsole(options => options.UseUtcTimestamp = true);
}

// ── Kestrel: large file upload support ─────────────────────────────────────
builder.WebHost.ConfigureKestrel(options =>
{
    // Kestrel rejects any request body larger than the 32 MiB cap before an endpoint reads the
    // form.
    options.Limits.MaxRequestBodySize      = maxApiUploadBytes;
    // Gives clients up to five minutes to finish sending request headers before the connection is
    // dropped.
    options.Limits.RequestHeadersTimeout   = TimeSpan.FromMinutes(5);
    // Null turns off the minimum body data rate, so a slow upload is not aborted for sending too
    // few bytes per second.
    options.Limits.MinRequestBodyDataRate  = null;
});

// ── Form multipart size limit ──────────────────────────────────────────────
builder.Services.Configure<FormOptions>(options =>
{
    // Form reads through ReadFormAsync are capped at the same 32 MiB. The item image and item
    // import endpoints apply smaller limits on top of this.
    options.MultipartBodyLengthLimit    = maxApiUploadBytes;
    // The headers of each multipart section may total at most 64 * 1024 = 65,536 bytes.
    options.MultipartHeadersLengthLimit = 64 * 1024;
});

// PostConfigure delegates run after every Configure delegate, including ConfigureHttpJsonOptions
// below, so these serializer settings win even though they are registered first.
builder.Services.PostConfigure<JsonOptions>(options =>
{
    options.SerializerOptions.WriteIndented = false;
    // Never means null properties are still written, so clients see every field of a response
    // object.
    options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.Never;
});

builder.Services.AddCors(options =>
{
    // CORS origins — يُؤخذ من Cors:Origins في appsettings، مع الحفاظ على القيم
    // الافتراضية للتطوير المحلي في حال غياب التكوين.
    options.AddDefaultPolicy(policy =>
    {
        // This is read when the CORS options are first built. A missing Cors:Origins section and
        // an empty array both yield zero origins.
        var configuredOrigins = builder.Configuration
            .GetSection("Cors:Origins")
            .Get<string[]>() ?? Array.Empty<string>();

        // With at least one configured origin the policy becomes an allow-list; with none, any
        // origin is accepted.
        if (configuredOrigins.Length > 0)
        {
            policy.WithOrigins(configuredOrigins);
        }
        else
        {
            policy.AllowAnyOrigin();
        }

        // Headers and methods are unrestricted under either branch; only the origin rule varies.
        policy.AllowAnyHeader().AllowAnyMethod();
    });
});

// Both converters are added to the minimal API serializer, so every DateTime and DateTime? bound
// from a request body or written in a response passes through them.
builder.Services.ConfigureHttpJsonOptions(options =>
{
    options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.Never;
    options.SerializerOptions.Converters.Add(new UtcDateTimeJsonConverter());
    options.SerializerOptions.Converters.Add(new NullableUtcDateTimeJsonConverter());
});
builder.Services.AddHttpClient();
builder.Services.AddHttpContextAccessor();
// Takes the first non-null value: AppSettings:FrontendUrl, then Frontend:Url, then the localhost
// default.
var frontendUrl = builder.Configuration["AppSettings:FrontendUrl"]
    ?? builder.Configuration["Frontend:Url"]
    ?? "http://localhost:5173";

// Outside production, a value that is not an absolute URI stops startup with an exception. In
// production the value is not checked here.
if (!builder.Environment.IsProduction()
    && !Uri.TryCreate(frontendUrl, UriKind.Absolute, out _))
{
    throw new InvalidOperationException("Set a valid AppSettings:FrontendUrl or Frontend:Url.");
}

// The fixed application name is the data protection discriminator, so payloads protected by one
// instance can be unprotected by another that uses the same name and key ring.
builder.Services.AddDataProtection()
    .SetApplicationName("DalviVex.AzureAuth");

// Registers AzureAdAuthService as a typed HTTP client. Because this registration comes first, the
// TryAddSingleton loop below adds nothing for that type.
builder.Services.AddHttpClient<AzureAdAuthService>();

// A named client with a 60-second overall timeout and a JSON Accept header. Pooled connections are
// recycled after ten minutes so DNS changes take effect, dropped after 90 idle seconds, and capped
// at eight per server.
builder.Services.AddHttpClient("ZatcaOnboarding", client =>
    {
        client.Timeout = TimeSpan.FromSeconds(60);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("PriteZo/1.0");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    })
    .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(90),
        MaxConnectionsPerServer = 8
    });

// For each singleton, one instance is created on first use and shared by every request for the
// life of the process.
builder.Services.AddSingleton<EInvoiceService>();

builder.Services.AddSingleton<EInvoiceSetupService>();
builder.Services.AddSingleton<ZatcaOnboardingService>();
builder.Services.AddSingleton<DotEnvService>();

// Each type is registered as its own implementation with singleton lifetime, but only when no
// registration for that type exists yet.
foreach (var service in new[]
{
    typeof(IOracleSalesGateway), typeof(TranslationService), typeof(AzureAdAuthService),
    typeof(AuthPolicyService), typeof(SaasEntitlementService), typeof(GeminiService),
    typeof(AIWidgetAgentService), typeof(AiAssistantService), typeof(BackupService), typeof(WhatsAppQueueService), typeof(InvoicePdfService),
    typeof(TabularExportService), typeof(OwnerLogoService),
    typeof(SaasAdminService), typeof(TenantProvisioningService), typeof(SaasOnboardingService), typeof(PlatformIntegrationService),
})
{
    builder.Services.TryAddSingleton(service);
}
// Build freezes the service collection; the steps after it set up the request pipeline and the
// routes.
var app = builder.Build();
// Runs synchronously at startup, before the app accepts requests, and uses the built
// configuration.
PostgresIdempotencyService.EnsureSchema(app.Configuration);
// WebRootPath is null when no web root directory exists, so the path falls back to a wwwroot
// folder under the content root.
var webRoot = app.Environment.WebRootPath ?? Path.Combine(app.Environment.ContentRootPath, "wwwroot");
// CreateDirectory also creates missing parent folders, and does nothing when the folder already
// exists.
Directory.CreateDirectory(Path.Combine(webRoot, "logos"));
// This must come before UseStaticFiles. It only rewrites a folder request such as / to its default
// document, which the static file middleware then serves.
app.UseDefaultFiles();
app.UseStaticFiles(new StaticFileOptions
{
    OnPrepareResponse = context =>
    {
        // Every static file, including the default document served for /, is marked cacheable by
        // browsers for one year (31,536,000 seconds) and immutable.
        context.Context.Response.Headers.CacheControl = "public,max-age=31536000,immutable";
    }
});
if (app.Environment.IsDevelopment())
{
    app.UseDeveloperExceptionPage();
}
// Placed after the static file middleware, so static responses are returned before CORS runs and
// carry no CORS headers. API routes get the default policy.
app.UseCors();

// All routes mapped on api get the /api prefix. The two routes mapped on app spell out the prefix
// themselves.
var api = app.MapGroup("/api");

// database is whatever HealthAsync returns and timezone is the server's local zone id. configured
// reports UtcDateTime.IsUtc for the current UTC time.
api.MapGet("/health", async (IOracleSalesGateway g, CancellationToken ct) =>
{
    var database = await g.HealthAsync(ct);
    return Results.Ok(new
    {
        api = "ok",
        database,
        timezone = TimeZoneInfo.Local.Id,
        app = "PriteZo",
        configured = UtcDateTime.IsUtc(DateTimeOffset.UtcNow)
    });
});

api.MapGet("/auth/status", (IOracleSalesGateway g) => Results.Ok(g.GetAuthStatus()));
// Login tries a local identity first and falls back to AzureAdAuthService.LoginAsync.
// AuthPolicyService tracks attempts per client key for rate limiting and lockout.
api.MapPost("/auth/login", async (LoginRequest r, IOracleSalesGateway g, AuthPolicyService policy, AzureAdAuthService azure, CancellationToken ct) =>
{
    var clientKey = policy.ClientKey(r.Username);
    // A refused slot returns 429 before any credential is checked or any failure is recorded.
    if (!policy.TryAcquire(clientKey))
    {
        return Results.Json(new { error = "AUTH_RATE_LIMITED" }, statusCode: StatusCodes.Status429TooManyRequests);
    }

    var username = r.Username.Trim();
    // The lookup receives the trimmed username. The unchanged request r is what the auth service
    // calls below receive.
    var localIdentity = await g.ResolveLocalIdentityAsync(username, r.Password, ct);
    if (localIdentity is not null)
    {
        // If a local identity exists but CompleteLocalLoginAsync returns null, control falls
        // through to the LoginAsync path instead of failing here.
        var localLogin = await azure.CompleteLocalLoginAsync(r, localIdentity, ct);
        if (localLogin is not null)
        {
            policy.RecordSuccess(clientKey);
            return Results.Ok(localLogin);
        }
    }

    try
    {
        var login = await azure.LoginAsync(r, ct);
        // A null login counts as a failed attempt. The 401 body reports the running attempt count
        // and any lock end time from RecordFailure.
        if (login is null)
        {
            var failure = policy.RecordFailure(clientKey);
            return Results.Json(new
            {
                error = "INVALID_CREDENTIALS",
                failedAttempts = failure.Attempts,
                lockedUntil = failure.LockedUntil
            }, statusCode: StatusCodes.Status401Unauthorized);
        }
        policy.RecordSuccess(clientKey);
        return Results.Ok(login);
    }
    catch (InvalidOperationException)
    {
        // When LoginAsync throws InvalidOperationException and
        // IsEmployeeAuthenticationProviderAsync is true, the result is 403 and no failure is
        // recorded. Otherwise the exception is treated like bad credentials.
        if (await g.IsEmployeeAuthenticationProviderAsync(ct))
        {
            return Results.Json(new { error = "ACCOUNT_PENDING_LOCAL_ACTIVATION" }, statusCode: StatusCodes.Status403Forbidden);
        }
        var failure = policy.RecordFailure(clientKey);
        return Results.Json(new
        {
            error = "INVALID_CREDENTIALS",
            failedAttempts = failure.Attempts,
            lockedUntil = failure.LockedUntil
        }, statusCode: StatusCodes.Status401Unauthorized);
    }
});

api.MapPost("/auth/exchange", async (AzureTokenExchangeRequest r, AzureAdAuthService azure, CancellationToken ct) =>
{
    try
    {
        // A null result means the token was not accepted and yields 401. An
        // InvalidOperationException returns its message in a 400 body.
        var login = await azure.ExchangeAsync(r.Token, ct);
        return login is null
            ? Results.Json(new { error = "INVALID_AZURE_TOKEN" }, statusCode: StatusCodes.Status401Unauthorized)
            : Results.Ok(login);
    }
    catch (InvalidOperationException ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});

// Answers 204 once LogoutAsync completes.
api.MapPost("/auth/logout", async (AuthTokenRequest r, AzureAdAuthService azure, CancellationToken ct) =>
{
    await azure.LogoutAsync(r.AuthToken, ct);
    return Results.NoContent();
});

// userNo comes from the query string. A null profile gives 404; otherwise the profile passes
// through EnrichCurrentUser before it is returned.
api.MapGet("/me", async (long userNo, IOracleSalesGateway g, AzureAdAuthService azure, CancellationToken ct) =>
{
    var me = await g.GetMeAsync(userNo, ct);
    if (me is null)
    {
        return Results.NotFound();
    }

    return Results.Ok(azure.EnrichCurrentUser(me));
});

// Each tenant endpoint first resolves the caller through RequireMasterAdminAsync, which yields the
// actor account number for the service call. The search limit defaults to 25 when omitted.
api.MapGet("/saas/tenants", async (long userNo, long? accountNo, string? q, bool readyOnly, int? limit, SaasAdminService saas, CancellationToken ct) =>
{
    var actorAccountNo = await saas.RequireMasterAdminAsync(userNo, ct);
    var tenants = await saas.SearchTenantsAsync(actorAccountNo, accountNo, q, readyOnly, limit ?? 25, ct);
    return Results.Ok(tenants);
});

api.MapPost("/saas/tenants", async (long userNo, SaasTenantCreateRequest request, SaasAdminService saas, TenantProvisioningService provisioning, CancellationToken ct) =>
{
    var actorAccountNo = await saas.RequireMasterAdminAsync(userNo, ct);
    var created = await saas.CreateTenantAsync(actorAccountNo, request, ct);
    // The tenant database is created only after CreateTenantAsync returns, using the new tenant's
    // AccountNo.
    var database = await provisioning.CreateTenantDatabaseAsync(actorAccountNo, created.AccountNo, ct);
    // The with expression copies the created record and sets only Database, so the response
    // combines both steps.
    return Results.Ok(created with { Database = database });
});

api.MapPut("/saas/tenants/{accountNo:long}", async (long userNo, long accountNo, SaasTenantUpdateRequest request, SaasAdminService saas, CancellationToken ct) =>
{
    var actorAccountNo = await saas.RequireMasterAdminAsync(userNo, ct);
    var tenant = await saas.UpdateTenantAsync(actorAccountNo, accountNo, request, r => saas.RequireMasterAdmin(userNo), ct);
    return Results.Ok(tenant);
});

api.MapPost("/saas/tenants/{accountNo:long}/activate", async (long userNo, long accountNo, SaasAdminService saas, CancellationToken ct) =>
{
    var actorAccountNo = await saas.RequireMasterAdminAsync(userNo, ct);
    var tenant = await saas.SetTenantStatusAsync(actorAccountNo, accountNo, true, r => saas.RequireMasterAdmin(userNo), ct);
    return Results.Ok(tenant);
});

api.MapPost("/saas/tenants/{accountNo:long}/deactivate", async (long userNo, long accountNo, SaasAdminService saas, CancellationToken ct) =>
{
    var actorAccountNo = await saas.RequireMasterAdminAsync(userNo, ct);
    var tenant = await saas.SetTenantStatusAsync(actorAccountNo, accountNo, false, r => saas.RequireMasterAdmin(userNo), ct);
    return Results.Ok(tenant);
});

api.MapGet("/settings", async (long userNo, IOracleSalesGateway g, CancellationToken ct) =>
{
    var settings = await g.GetSettingsAsync(userNo, ct);
    // A missing settings result is answered with AppSettings.Default instead of 404.
    return settings is null ? Results.Ok(AppSettings.Default) : Results.Ok(settings);
});
api.MapGet("/saas/entitlement", async (long userNo, SaasEntitlementService saas, CancellationToken ct) =>
    Results.Ok(await saas.GetAsync(userNo, ct)));
api.MapGet("/saas/imports", async (long userNo, SaasEntitlementService saas, CancellationToken ct) =>
    Results.Ok(await saas.ListImportJobsAsync(userNo, ct)));
api.MapGet("/saas/backups", async (long userNo, SaasEntitlementService saas, CancellationToken ct) =>
    Results.Ok(await saas.ListBackupJobsAsync(userNo, ct)));
// Mapped on app with the full /api path. page defaults to 1 and pageSize to 25; the other filters
// pass through as given, null when absent.
app.MapGet("/api/inventory", async (
    long userNo,
    string? q,
    int? page,
    int? pageSize,
    int? filterType,
    long? alternateGroupNo,
    long? categoryNo,
    string? direction,
    int? thresholdDays,
    IOracleSalesGateway g,
    CancellationToken cancellationToken) =>
{
    var rows = await g.SearchInventoryAsync(userNo, q, page ?? 1, pageSize ?? 25, filterType, alternateGroupNo, categoryNo, direction, thresholdDays, cancellationToken);
    return Results.Ok(rows);
});
// Builds an import template workbook in one of three layouts chosen by mode: flexible, multi, or
// simple for any other value or none.
app.MapGet("/api/inventory/import-template", async (string? mode, TabularExportService export) =>
{
    var flexible = string.Equals(mode, "flexible", StringComparison.OrdinalIgnoreCase);
    // flexible implies multi, so both layouts use the ten-column multi-unit example row. Only
    // flexible gets the bilingual headers.
    var multiUnit = string.Equals(mode, "multi", StringComparison.OrdinalIgnoreCase) || flexible;
    // Column order differs between layouts. The simple layout puts retail before wholesale, the
    // multi-unit layouts put wholesale before retail, and each example row follows its layout's
    // order.
    string[] headers = flexible
        ? ["SKU / رقم الصنف", "Barcode / الباركود", "Item Name / اسم الصنف", "Factor / المعامل", "Unit / الوحدة",
           "Cost / التكلفة قبل الضريبة", "Wholesale Inclusive / سعر الجملة شامل الضريبة",
           "Retail Inclusive / سعر التجزئة شامل الضريبة", "Tax Percent / نسبة الضريبة %", "Category / المجموعة"]
        : multiUnit
            ? ["رقم الصنف", "الباركود", "اسم الصنف", "المعامل", "الوحدة", "التكلفة قبل الضريبة",
               "سعر الجملة شامل الضريبة", "سعر التجزئة شامل الضريبة", "نسبة الضريبة %", "المجموعة"]
            : ["اسم الصنف", "الباركود", "المجموعة", "الوحدة", "التكلفة قبل الضريبة",
               "سعر التجزئة شامل الضريبة", "سعر الجملة شامل الضريبة", "نسبة الضريبة %"];
    // In the simple example the category and unit cells are empty strings, cost is 10, retail
    // 17.25, wholesale 13.8 and tax percent 15.
    IReadOnlyList<IReadOnlyList<object?>> rows = multiUnit
        ? [
            [1, "628000000001", "مثال: كابل شحن", 10, "حبة", 12.5, 17.25, 13.8, 15, ""]
        ]
        : [
            ["مثال: كابل شحن", "628000000001", "", "", 10, 17.25, 13.8, 15]
        ];
    var file = export.Excel("قالب استيراد الأصناف — احذف صفوف المثال قبل الرفع", headers, rows);
    // The download name follows the same mode choice as the headers.
    return Results.File(file, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        flexible ? "PRITEZO-items-flexible-import-template.xlsx"
        : multiUnit ? "PRITEZO-items-multi-unit-import-template.xlsx"
        : "PRITEZO-items-simple-import-template.xlsx");
});

api.MapGet("/saas/onboarding", async (long userNo, SaasOnboardingService onboarding, CancellationToken ct) =>
    Results.Ok(await onboarding.GetAsync(userNo, ct)));
api.MapPost("/saas/onboarding/state", async (long userNo, SaasOnboardingStateRequest request, SaasOnboardingService onboarding, CancellationToken ct) =>
    Results.Ok(await onboarding.SaveStateAsync(userNo, request, ct)));
api.MapPost("/saas/onboarding/package", async (long userNo, SaasOnboardingPackageRequest request, SaasOnboardingService onboarding, CancellationToken ct) =>
    Results.Ok(await onboarding.SelectPackageAsync(userNo, request, ct)));
api.MapPost("/saas/onboarding/retry", async (long userNo, SaasOnboardingRetryRequest request, SaasOnboardingService onboarding, CancellationToken ct) =>
    Results.Ok(await onboarding.RequestRetryAsync(userNo, request, ct)));
api.MapPost("/saas/delivery/emergency-access", async (long userNo, SaasEmergencyAccessRequest request, SaasOnboardingService onboarding, CancellationToken ct) =>
    Results.Ok(await onboarding.GrantEmergencyAccessAsync(userNo, request, ct)));

api.MapPost("/saas/imports", async (long userNo, SaasImportCreateRequest request, SaasEntitlementService saas, CancellationToken ct) =>
    Results.Ok(await saas.CreateImportJobAsync(userNo, request, ct)));
api.MapGet("/saas/imports/{id:long}", async (long userNo, long id, SaasEntitlementService saas, CancellationToken ct) =>
{
    // Fetches the caller's whole job list and picks the job by Id in memory. An id not in that
    // list gives 404.
    var jobs = await saas.ListImportJobsAsync(userNo, ct);
    var job = jobs.FirstOrDefault(j => j.Id == id);
    return job is null ? Results.NotFound() : Results.Ok(job);
});

api.MapGet("/tax-expenses/{documentNo:long}/export", async (
    long documentNo,
    string? format,
    long userNo,
    IOracleSalesGateway gateway,
    TabularExportService export,
    CancellationToken ct) =>
{
    // A null document gives 404 before any export work starts.
    var doc = await gateway.GetTaxExpenseAsync(documentNo, userNo, ct);
    if (doc is null)
    {
        return Results.NotFound();
    }

    string[] headers = ["رقم الصنف", "الباركود", "البيان", "قبل الضريبة", "نسبة الضريبة", "الضريبة", "الإجمالي"];
    var data = doc.Lines.Select(line =>
    {
        // Each line's tax is rounded to two decimals with Math.Round's default to-even rule for
        // decimals. For example, 100.00 at 15% gives 15.00 and a total of 115.00, while 0.50 at 5%
        // gives 0.025, which rounds to 0.02.
        var tax = Math.Round(line.AmountBeforeTax * line.TaxPercent / 100m, 2);
        return (IReadOnlyList<object?>)[line.ItemNo, line.Barcode, line.Description, line.AmountBeforeTax, line.TaxPercent, tax, line.AmountBeforeTax + tax];
    }).ToList();
    // The date is formatted with the invariant culture, so the title shows yyyy/MM/dd Gregorian
    // digits whatever the server culture is.
    var title = $"مصروف ضريبي رقم {doc.DocumentNo} - فاتورة المورد {doc.InvoiceNo} - {doc.Date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)} - {doc.SupplierName}";
    // format and the file base name tax-expense-{documentNo} are handed to ReturnExportAsync,
    // which produces the response.
    return await ReturnExportAsync(format, title, headers, data, $"tax-expense-{documentNo}", export, ct);
});

api.MapGet("/purchases/search", async (
    long userNo,
    long? supplierNo,
    DateTime? from,
    DateTime? to,
    string? itemQuery,
    int? paymentType,
    int? confirmed,
    IOracleSalesGateway gateway,
    CancellationToken ct) =>
{
    var rows = await gateway.SearchPurchasesAsync(userNo, supplierNo, from, to, itemQuery, paymentType, confirmed, ct);
    return Results.Ok(rows);
});

api.MapGet("/purchases/search/export", async (
    string? format,
    long userNo,
    long? supplierNo,
    DateTime? from,
    DateTime? to,
    string? itemQuery,
    int? paymentType,
    int? confirmed,
    IOracleSalesGateway gateway,
    TabularExportService export,
    CancellationToken ct) =>
{
    // Runs the same search as /purchases/search with the same filters, then flattens each row into
    // the eleven header columns.
    var rows = await gateway.SearchPurchasesAsync(userNo, supplierNo, from, to, itemQuery, paymentType, confirmed, ct);
    string[] headers = ["رقم العملية", "فاتورة المورد", "التاريخ", "طريقة السداد", "المورد", "المخزن", "الحالة",
        "قبل الضريبة", "الضريبة", "الإجمالي", "الأصناف"];
    // Confirmed is shown as one of two fixed labels. Amounts are written as numbers, not as
    // formatted text.
    var data = rows.Select(x => (IReadOnlyList<object?>)[x.DocumentNo, x.ReferenceNo, x.Date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture),
        x.PaymentName, x.SupplierName, x.WarehouseName, x.Confirmed ? "مؤكد" : "معلق", x.NetAmount, x.TaxAmount, x.TotalAmount, x.Items]).ToList();
    return await ReturnExportAsync(format, "تقرير فواتير المشتريات", headers, data, "purchase-invoices", export, ct);
});

api.MapPost("/purchases/{purchaseNo:long}/invoice/send-whatsapp", async (long purchaseNo, bool? sendWhatsApp,
    InvoicePdfService pdf, IOracleSalesGateway gateway, CancellationToken ct) =>
{
    // A PDF is always generated. It is queued only when generation returned a path and
    // sendWhatsApp is explicitly true; otherwise queued is 0.
    var path = await pdf.GeneratePurchaseCustodyAsync(purchaseNo, ct);
    var queued = path is not null && sendWhatsApp == true ? await gateway.QueuePurchaseWhatsAppAsync(purchaseNo, path, ct) : 0;
    // downloadUrl is returned even when saved is false.
    return Results.Ok(new { saved = path is not null, queued, downloadUrl = $"/api/purchases/{purchaseNo}/invoice.pdf" });
});
api.MapGet("/purchases/{purchaseNo:long}/invoice.pdf", async (long purchaseNo, InvoicePdfService pdf, CancellationToken ct) =>
{
    // An existing file is reused. A new one is generated only when GetPurchaseCustodyPath returns
    // null, and null from both gives 404.
    var path = pdf.GetPurchaseCustodyPath(purchaseNo) ?? await pdf.GeneratePurchaseCustodyAsync(purchaseNo, ct);
    // GetFullPath makes this a physical-file response instead of a path looked up under the web
    // root. Range processing lets clients resume or seek within the PDF.
    return path is null
        ? Results.NotFound()
        : Results.File(Path.GetFullPath(path), "application/pdf", $"FWATIR_IN{purchaseNo}.pdf", enableRangeProcessing: true);
});
api.MapGet("/purchases/returnable/{purchaseNo:long}", async (long userNo, long purchaseNo, IOracleSalesGateway gateway, CancellationToken ct) =>
{
    var doc = await gateway.GetReturnablePurchaseAsync(userNo, purchaseNo, ct);
    return doc is null ? Results.NotFound() : Results.Ok(doc);
});

api.MapGet("/purchases/return/item", async (
    long userNo,
    long supplierNo,
    long warehouseNo,
    long itemNo,
    string? barcode,
    IOracleSalesGateway gateway,
    CancellationToken ct) =>
{
    var quote = await gateway.GetPurchaseReturnItemQuoteAsync(userNo, supplierNo, warehouseNo, itemNo, barcode, ct);
    return Results.Ok(quote);
});

api.MapPost("/purchases/return", async (PurchaseReturnRequest request, IOracleSalesGateway gateway, InvoicePdfService pdf, PlatformIntegrationService platform, CancellationToken ct) =>
{
    // Order matters here. The create check runs before posting, and the operation is consumed only
    // after PostPurchaseReturnAsync returns, so a post that throws consumes nothing.
    await platform.EnsureCanCreateAsync(ct, "purchases.return");
    var result = await gateway.PostPurchaseReturnAsync(request, ct);
    // The key includes request.RequestId, so repeated submissions with the same id share one
    // operation key.
    await platform.ConsumeOperationAsync("PURCHASE_RETURN", $"purchase-return:{request.RequestId}", ct);
    // PDF generation runs on the thread pool with CancellationToken.None. It is not awaited, it is
    // not cancelled when the request ends, and the response does not report its outcome.
    _ = Task.Run(() => pdf.GenerateAsync(result.DocumentNo, CancellationToken.None));
    return Results.Ok(result);
});

api.MapGet("/purchases/returns/search", async (
    long userNo,
    long? supplierNo,
    DateTime? from,
    DateTime? to,
    string? itemQuery,
    int? confirmed,
    IOracleSalesGateway gateway,
    CancellationToken ct) =>
{
    var rows = await gateway.SearchPurchaseReturnsAsync(userNo, supplierNo, from, to, itemQuery, confirmed, ct);
    return Results.Ok(rows);
});

api.MapGet("/purchases/returns/{returnNo:long}", async (
    long returnNo,
    long userNo,
    IOracleSalesGateway gateway,
    CancellationToken ct) =>
{
    var doc = await gateway.GetPurchaseReturnAsync(returnNo, userNo, ct);
    return doc is null ? Results.NotFound() : Results.Ok(doc);
});

api.MapPut("/purchases/returns/{returnNo:long}", async (long returnNo, PurchaseReturnRequest request, IOracleSalesGateway gateway, InvoicePdfService pdf, PlatformIntegrationService platform, CancellationToken ct) =>
{
    await platform.EnsureCanCreateAsync(ct, "purchases.return");
    // Unlike the create endpoint, an update consumes no operation. It still checks creation rights
    // and regenerates the PDF in the background.
    var result = await gateway.UpdatePurchaseReturnAsync(returnNo, request, ct);
    _ = Task.Run(() => pdf.GenerateAsync(result.DocumentNo, CancellationToken.None));
    return Results.Ok(result);
});

api.MapPatch("/purchases/returns/{returnNo:long}/status", async (long returnNo, PurchaseStatusRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
{
    await platform.EnsureCanCreateAsync(ct, "purchases.return");
    await gateway.SetPurchaseReturnStatusAsync(returnNo, request, ct);
    // The response echoes the route number and the Confirmed flag from the request body, not a
    // value read back from storage.
    return Results.Ok(new { returnNo, request.Confirmed });
});

api.MapDelete("/purchases/returns/{returnNo:long}", async (long returnNo, long userNo, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
{
    await platform.EnsureCanCreateAsync(ct, "purchases.return");
    await gateway.DeletePurchaseReturnAsync(returnNo, userNo, ct);
    return Results.Ok(new { deleted = true, returnNo });
});

api.MapPost("/purchases/returns/{returnNo:long}/invoice", async (long returnNo, InvoicePdfService pdf, CancellationToken ct) =>
{
    // Generates the return PDF on demand and reports GenerateAsync's boolean result as saved.
    var saved = await pdf.GenerateAsync(returnNo, ct);
    return Results.Ok(new { saved, downloadUrl = $"/api/purchases/returns/{returnNo}/invoice.pdf" });
});

api.MapGet("/purchases/returns/{returnNo:long}/invoice.pdf", async (long returnNo, InvoicePdfService pdf, CancellationToken ct) =>
{
    // Looks for an existing file first. After a successful generation the path is looked up again;
    // if it is still null the answer is 404.
    var path = pdf.GetExistingPath(returnNo);
    if (path is null)
    {
        if (await pdf.GenerateAsync(returnNo, ct))
        {
            path = pdf.GetExistingPath(returnNo);
        }
    }
    return path is null
        ? Results.NotFound()
        : Results.File(Path.GetFullPath(path), "application/pdf", $"purchase-return-{returnNo}.pdf", enableRangeProcessing: true);
});

// ── Item Admin endpoints ─────────────────────────────────────
api.MapGet("/items/admin/setup", async (long userNo, IOracleSalesGateway gateway, CancellationToken cancellationToken) =>
{
    var setup = await gateway.GetItemAdminSetupAsync(userNo, cancellationToken);
    return Results.Ok(setup);
});

api.MapGet("/items/autoparts/setup", async (long userNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    Results.Ok(await gateway.GetAutoPartsSetupAsync(userNo, ct)));

api.MapPost("/items/autoparts/lookups", async (AutoPartsLookupSaveRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
{
    await platform.EnsureCanCreateAsync(ct, "inventory.items");
    return Results.Ok(await gateway.SaveAutoPartsLookupAsync(request, ct));
});

// kind is a free route segment passed to the gateway with the numeric key; success returns 204.
api.MapDelete("/items/autoparts/lookups/{kind}/{no:long}", async (string kind, long no, long userNo, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
{
    await platform.EnsureCanCreateAsync(ct, "inventory.items");
    await gateway.DeleteAutoPartsLookupAsync(userNo, kind, no, ct);
    return Results.NoContent();
});

api.MapGet("/items/autoparts/items/{itemNo:long}", async (long itemNo, long userNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    Results.Ok(await gateway.GetAutoPartsItemAsync(userNo, itemNo, ct)));

api.MapPost("/items/autoparts/items", async (AutoPartsItemSaveRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
{
    await platform.EnsureCanCreateAsync(ct, "inventory.items");
    await gateway.SaveAutoPartsItemAsync(request, ct);
    return Results.Ok(new { saved = true });
});

api.MapGet("/items/autoparts/search", async (
    long userNo,
    string? query,
    long? brandNo,
    long? modelNo,
    long? originNo,
    long? qualityNo,
    IOracleSalesGateway gateway,
    CancellationToken ct) =>
{
    var rows = await gateway.SearchAutoPartsAsync(userNo, query, brandNo, modelNo, originNo, qualityNo, ct);
    return Results.Ok(rows);
});

api.MapGet("/items/admin/search", async (long userNo, string? query, IOracleSalesGateway gateway, CancellationToken cancellationToken) =>
{
    var rows = await gateway.SearchAdminItemsAsync(userNo, query, cancellationToken);
    return Results.Ok(rows);
});

api.MapPost("/items/admin", async (ItemAdminSaveRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken cancellationToken) =>
{
    await platform.EnsureCanCreateAsync(cancellationToken, "inventory.items");
    var row = await gateway.SaveAdminItemAsync(request, cancellationToken);
    return Results.Ok(row);
});

api.MapGet("/items/admin/{itemNo:long}/image", async (long itemNo, IOracleSalesGateway gateway, HttpResponse response, CancellationToken ct) =>
{
    // image is a nullable value, and null gives 404.
    var image = await gateway.GetItemImageAsync(itemNo, ct);
    if (image is null) return Results.NotFound();
    // no-store stops caches from keeping the bytes, so a replaced or deleted image is not served
    // stale.
    response.Headers.CacheControl = "no-store";
    // Range processing is off, so the whole image is always sent.
    return Results.File(image.Value.Content, image.Value.ContentType, enableRangeProcessing: false);
});

// The upload requires a form body, takes the first file and checks its size and type. It then
// buffers the file in memory and hands the bytes to SaveItemImageAsync.
api.MapPut("/items/admin/{itemNo:long}/image", async (long itemNo, long userNo, HttpRequest request, IOracleSalesGateway gateway, CancellationToken ct) =>
{
    if (!request.HasFormContentType)
    {
        return Results.BadRequest(new { error = "ITEM_IMAGE_REQUIRED" });
    }

    var form = await request.ReadFormAsync(ct);
    // The first file is taken whatever its form field name; any other files are ignored.
    var file = form.Files.FirstOrDefault();
    if (file is null || file.Length == 0)
    {
        return Results.BadRequest(new { error = "ITEM_IMAGE_REQUIRED" });
    }

    // 3 * 1024 * 1024 = 3,145,728 bytes; a file of exactly that size passes.
    if (file.Length > 3 * 1024 * 1024)
    {
        return Results.BadRequest(new { error = "ITEM_IMAGE_TOO_LARGE" });
    }

    // ToLowerInvariant makes the type comparison case-insensitive, so IMAGE/PNG is accepted as
    // image/png.
    var contentType = file.ContentType.ToLowerInvariant();
    if (contentType is "application/octet-stream")
    {
        // For a generic binary type the extension decides. .png in any case becomes image/png, and
        // every other extension, even .gif, becomes image/jpeg.
        contentType = Path.GetExtension(file.FileName).Equals(".png", StringComparison.OrdinalIgnoreCase)
            ? "image/png" : "image/jpeg";
    }

    // Only these two exact types pass; image/jpg or image/webp is rejected with
    // ITEM_IMAGE_TYPE_INVALID.
    if (contentType is not ("image/png" or "image/jpeg"))
    {
        return Results.BadRequest(new { error = "ITEM_IMAGE_TYPE_INVALID" });
    }

    // The whole file, at most 3 MiB after the check above, is copied into memory before saving.
    await using var stream = file.OpenReadStream();
    await using var memory = new MemoryStream();
    await stream.CopyToAsync(memory, ct);
    await gateway.SaveItemImageAsync(userNo, itemNo, memory.ToArray(), contentType, ct);
    return Results.Ok(new { updated = true });
});

api.MapDelete("/items/admin/{itemNo:long}/image", async (long itemNo, long userNo, IOracleSalesGateway gateway, CancellationToken ct) =>
{
    await gateway.DeleteItemImageAsync(userNo, itemNo, ct);
    return Results.NoContent();
});

// Uses the same three-layout selection as /api/inventory/import-template. Here the multi-unit and
// flexible layouts get a two-row example of one item with two units.
api.MapGet("/items/admin/import-template", (string? mode, TabularExportService export) =>
{
    var flexible = string.Equals(mode, "flexible", StringComparison.OrdinalIgnoreCase);
    var multi = string.Equals(mode, "multi", StringComparison.OrdinalIgnoreCase) || flexible;
    string[] headers = flexible
        ? ["SKU / رقم الصنف", "Barcode / الباركود", "Item Name / اسم الصنف", "Factor / المعامل", "Unit / الوحدة",
           "Cost / التكلفة قبل الضريبة", "Wholesale Inclusive / سعر الجملة شامل الضريبة",
           "Retail Inclusive / سعر التجزئة شامل الضريبة", "Tax Percent / نسبة الضريبة %", "Category / المجموعة"]
        : multi
            ? ["رقم الصنف", "الباركود", "اسم الصنف", "المعامل", "الوحدة", "التكلفة قبل الضريبة",
               "سعر الجملة شامل الضريبة", "سعر التجزئة شامل الضريبة", "نسبة الضريبة %", "المجموعة"]
            : ["اسم الصنف", "الباركود", "المجموعة", "الوحدة", "التكلفة قبل الضريبة",
               "سعر التجزئة شامل الضريبة", "سعر الجملة شامل الضريبة", "نسبة الضريبة %"];
    // Both rows share SKU 1 and the same name: factor 1 with cost 2.00, and factor 12 with cost
    // 24.00, which is 12 × 2.00.
    IReadOnlyList<IReadOnlyList<object?>> rows = multi
        ? [
            [1, "76272262", "مثال: حليب", 1, "حبة", 2.00, 2.50, 2.50, 15, ""],
            [1, "982972872", "مثال: حليب", 12, "كرتون", 24.00, 28.00, 28.00, 15, ""]
        ]
        : [
            ["مثال: كابل شحن", "628000000001", "", "", 10, 17.25, 13.8, 15]
        ];
    var file = export.Excel("قالب استيراد الأصناف — احذف صفوف المثال قبل الرفع", headers, rows);
    return Results.File(file, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        flexible ? "PRITEZO-items-flexible-import-template.xlsx"
        : multi ? "PRITEZO-items-multi-unit-import-template.xlsx"
        : "PRITEZO-items-simple-import-template.xlsx");
});

// Accepts a multipart form with file, userNo and commit fields. userNo is read from the form, not
// from the query string.
api.MapPost("/items/admin/import", async (HttpRequest httpRequest, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
{
    // The create check runs before the form is read, so a refused caller's upload is never parsed.
    await platform.EnsureCanCreateAsync(ct, "inventory.items");
    var form = await httpRequest.ReadFormAsync(ct);
    // Each failure below is thrown as an InvalidOperationException carrying a code as its message,
    // rather than returned as a result.
    var file = form.Files.GetFile("file") ?? throw new InvalidOperationException("IMPORT_FILE_REQUIRED");
    // 10 * 1024 * 1024 = 10,485,760 bytes, tighter than the 32 MiB request cap.
    if (file.Length > 10 * 1024 * 1024) throw new InvalidOperationException("IMPORT_FILE_TOO_LARGE");
    if (!long.TryParse(form["userNo"], out var userNo)) throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
    // commit is true only when the field parses as boolean true; a missing or unparsable value
    // gives false.
    var commit = bool.TryParse(form["commit"], out var parsedCommit) && parsedCommit;
    await using var stream = new MemoryStream();
    await file.CopyToAsync(stream, ct);
    var rows = ItemImportFileParser.Parse(file.FileName, stream.ToArray());
    // The parsed rows and the commit flag go to ImportAdminItemsAsync together with userNo.
    var result = await gateway.ImportAdminItemsAsync(new ItemImportRequest(userNo, rows), commit, ct);
    return Results.Ok(result);
});

api.MapPut("/items/admin/{itemNo:long}/sale-prices", async (long itemNo, ItemSalePriceUpdateRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken cancellationToken) =>
{
    await platform.EnsureCanCreateAsync(cancellationToken, "inventory.items");
    // The with expression overwrites any ItemNo in the body with the route value, so the URL
    // decides which item changes.
    var row = await gateway.UpdateItemSalePricesAsync(request with { ItemNo = itemNo }, cancellationToken);
    return Results.Ok(row);
});

api.MapDelete("/items/admin/{itemNo:long}", async (long itemNo, long userNo, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken cancellationToken) =>
{
    await platform.EnsureCanCreateAsync(cancellationToken, "inventory.items");
    await gateway.DeleteAdminItemAsync(userNo, itemNo, cancellationToken);
    return Results.NoContent();
});

// ── Inventory Reference endpoints ─────────────────────────────
api.MapGet("/inventory/reference/{formName}", async (string formName, long userNo, string? query, IOracleSalesGateway gateway, CancellationToken ct) =>
{
    // formName is taken from the route and passed to the gateway unchanged, along with the
    // optional query.
    var rows = await gateway.GetInventoryReferencesAsync(userNo, formName, query, ct);
    return Results.Ok(rows);
});

// Blocks until the host shuts down; nothing after this line runs while the app is serving.
app.Run();

internal partial class Program
{
}

/// <summary>
/// Read and Write both pass the value through UtcDateTime.From, so incoming and outgoing DateTime
/// values take the same path.
/// </summary>
internal sealed class UtcDateTimeJsonConverter : JsonConverter<DateTime>
{
    /// <summary>
    /// GetDateTime throws when the token is not a string the reader can parse as a date.
    /// </summary>
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        UtcDateTime.From(reader.GetDateTime());

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
        writer.WriteStringValue(UtcDateTime.From(value));
}

/// <summary>
/// This is the nullable counterpart. JSON null maps to null in both directions; any other value
/// takes the same UtcDateTime.From path as the non-nullable converter.
/// </summary>
internal sealed class NullableUtcDateTimeJsonConverter : JsonConverter<DateTime?>
{
    public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.Null ? null : UtcDateTime.From(reader.GetDateTime());

    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
    {
        if (value is null) writer.WriteNullValue();
        else writer.WriteStringValue(UtcDateTime.From(value.Value));
    }
}
