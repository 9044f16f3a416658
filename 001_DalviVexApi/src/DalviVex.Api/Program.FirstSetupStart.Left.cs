/*
 * Boots the web host that serves the JSON API under /api/ and a static single-page front end, and
 * runs as a Windows service when installed as one. Startup copies .env values into configuration,
 * sets request-size and timing limits, and registers services as singletons or typed HTTP clients.
 * It then initialises the Oracle gateway and the platform integration before any route is mapped,
 * and a pending over-the-air update ends the program at that point. Each request passes the
 * exception handler and then one inline middleware that rate-limits API calls, blocks most API
 * routes until the platform reports ready, adds browser headers to non-API responses and can
 * stream the company logo. Endpoints hand nearly all work to IOracleSalesGateway and
 * PlatformIntegrationService, some behind ActorService or AdminAccess permission checks, and
 * unmatched paths fall back to index.html.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.StaticFiles;
using DalviVex.Api;
using DalviVex.Api.Contracts;
using DalviVex.Api.Data;

// Runs before the builder exists, so the culture setting is in place before configuration is read
// or any service is created.
DalviVexLicenseProtector.ConfigureCulture();

var builder = WebApplication.CreateBuilder(args);

// When the process is not started by the Windows service manager, this call leaves the host
// running as a normal console process.
builder.Host.UseWindowsService(options => options.ServiceName = DalviVexServiceInstaller.ServiceName);

// The .env pairs are written into configuration before anything reads it, so later lookups such as
// CorsOrigins below and the settings services read at construction see the .env values.
var _dotEnv = DotEnvLoader.Load();
foreach (var __de in _dotEnv)
    builder.Configuration[__de.Key] = __de.Value;
// CorsOrigins is a comma-separated list; empty entries are dropped and spaces trimmed, so "a.com,
// ,b.com" gives two origins. A missing key gives an empty list, and then the default policy allows
// no cross-origin caller.
var __corsOrigins = (builder.Configuration["CorsOrigins"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
// Built before the container so the same instance can be registered as a singleton below and
// shared by every endpoint that asks for AuthSecurity.
var authSecurity = new AuthSecurity(builder.Configuration);

// Default policy used by app.UseCors(): only the listed origins, but any header and any method
// from them.
builder.Services.AddCors(options => options.AddDefaultPolicy(policy => policy
    .WithOrigins(__corsOrigins)
    .AllowAnyHeader()
    .AllowAnyMethod()));

builder.Services.Configure<FormOptions>(options =>
{
    // Multipart bodies up to 15 MB, matching Kestrel's MaxRequestBodySize below; a later Configure
    // call lowers this figure again.
    options.MultipartBodyLengthLimit = 15 * 1024 * 1024;
    // A single form value may be up to 20 MB, though Kestrel still rejects any whole body over 15
    // MB.
    options.ValueLengthLimit = 20 * 1024 * 1024;
    options.MultipartHeadersLengthLimit = 64 * 1024;
    // Form bodies above 1 MB are buffered to disk rather than held in memory.
    options.MemoryBufferThreshold = 1024 * 1024;
    // Buffering lets the request body be read again after form parsing has consumed it.
    options.BufferBody = true;
    options.KeyLengthLimit = 64 * 1024;
});

builder.WebHost.ConfigureKestrel(options =>
{
    // Requests whose body exceeds 15 MB are rejected by the server before any endpoint runs.
    options.Limits.MaxRequestBodySize = 15 * 1024 * 1024;
    options.Limits.MaxRequestHeadersTotalSize = 64 * 1024;
    // A client has 10 seconds to send all request headers.
    options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(10);
    // After a 10-second grace period the connection is dropped if the upload rate falls under 512
    // bytes per second; the same floor applies to responses on the next line.
    options.Limits.MinRequestBodyDataRate = new MinDataRate(bytesPerSecond: 512, gracePeriod: TimeSpan.FromSeconds(10));
    options.Limits.MinResponseDataRate = new MinDataRate(bytesPerSecond: 512, gracePeriod: TimeSpan.FromSeconds(10));
});

// Options callbacks run in registration order, so this one runs after the block above and the
// final multipart limit is 10 MB; the other form limits set there stay as they were.
builder.Services.Configure<FormOptions>(o => { o.MultipartBodyLengthLimit = 10 * 1024 * 1024; });
builder.Services.AddSingleton(authSecurity);
// Singleton, so rate-limit counters survive across requests and are shared by all of them.
builder.Services.AddSingleton<ApiRateLimiter>();
builder.Services.AddSingleton<IOracleSalesGateway, OracleSalesGateway>();
builder.Services.AddSingleton<ReportExportService>();
builder.Services.AddSingleton<TabularExportService>();
builder.Services.AddSingleton<InvoicePdfService>();
builder.Services.AddSingleton<ReceiptPdfService>();
builder.Services.AddSingleton<NationalSettingsService>();
// AddHttpClient registers these types as typed clients that receive a factory-managed HttpClient;
// the other services here are single shared instances.
builder.Services.AddHttpClient<ZatcaPhaseTwoService>();
builder.Services.AddSingleton<SaudiPaymentService>();
builder.Services.AddHttpClient<SoftwareLicenseService>();
builder.Services.AddHttpClient<PlatformLicenseDecisionVerifier>();
builder.Services.AddHttpClient<SetupApiClient>();
// Factory runs the first time the service is resolved, which is the InitializeAsync call after
// Build; all later requests share that instance.
builder.Services.AddSingleton<PlatformIntegrationService>(sp =>
{
    var cfg = sp.GetRequiredService<IConfiguration>();
    var env = sp.GetRequiredService<IWebHostEnvironment>();
    // Shared directory resolved from the content root; the machine installation key is mirrored
    // into it and into the local App_Data folder.
    var shared = InstallationScope.ResolveSharedDataDirectory(env.ContentRootPath);
    var local = Path.Combine(env.ContentRootPath, "App_Data");
    // يجب أن يرى الخادم والعميل نفس مفتاح جهاز السيرفر، لذلك لا يؤخذ من مجلد البيانات المشتركة المحلي عندما توجد نسخة تجريبية عميل.
    var legacyCertPath = typeof(PlatformIntegrationService).Assembly.Location;
    // Platform:DataPath may be absent from configuration, in which case null is passed to the
    // constructor.
    var service = new PlatformIntegrationService(cfg["Platform:DataPath"], shared, legacyCertPath);
    // The key is read once here and copied to both folders, so both locations hold the value the
    // service will actually use.
    var platformInstallationKey = service.GetOperationalInstallationKey();
    InstallationScope.MirrorMachineInstallationKey(shared, platformInstallationKey);
    InstallationScope.MirrorMachineInstallationKey(local, platformInstallationKey);
    return service;
});
// Created outside the container so the same instance can be checked for a pending update before
// any route is mapped, and still be injected into the update endpoints.
var otaInstaller = new OtaUpdateInstaller();
builder.Services.AddSingleton(otaInstaller);

var app = builder.Build();
// Placed first so CORS headers and preflight answers are produced before the custom middleware,
// rate limiting or static files run.
app.UseCors();
// Both initialisations are awaited before the server starts; if either throws, the await rethrows
// and the program stops without serving requests.
await app.Services.GetRequiredService<IOracleSalesGateway>().InitializeAsync();
await app.Services.GetRequiredService<PlatformIntegrationService>().InitializeAsync();

// When a pending update is applied the top-level program returns here, so no endpoints are mapped
// and app.Run() is never reached.
if (otaInstaller.ApplyIfPending(builder.Environment))
    return;

// Catches exceptions thrown by anything registered after it, so it covers the custom middleware,
// static files and all endpoints.
app.UseExceptionHandler(options =>
{
    options.Run(async context =>
    {
        context.Response.StatusCode = StatusCodes.Status500InternalServerError;
        context.Response.ContentType = "application/json; charset=utf-8";
        var feature = context.Features.Get<IExceptionHandlerFeature>();
        var path = context.Request.Path.Value ?? "";
        // Only an InvalidOperationException whose message mentions "Connection" (any case) is
        // treated as a database-connection failure; every other error gets the generic message.
        var isConfigError = feature?.Error is InvalidOperationException inv && inv.Message.Contains("Connection", StringComparison.OrdinalIgnoreCase);
        var message = isConfigError
            ? "تعذر الاتصال بقاعدة البيانات. راجع الربط وصلاحية قاعدة Oracle ثم أعد المحاولة."
            : "تعذر تنفيذ الطلب الآن. حدّث الشاشة وأعد المحاولة.";
        // Uses Contains, so any path with /api/ anywhere gets a JSON body; other paths get the
        // message as plain text.
        if (path.Contains("/api/", StringComparison.OrdinalIgnoreCase))
            await context.Response.WriteAsJsonAsync(new { message });
        else
            await context.Response.WriteAsync(message);
    });
});

// Single inline middleware whose steps run in a fixed order: rate limit, platform readiness gate,
// security headers, logo streaming, then the rest of the pipeline.
app.Use(async (context, next) =>
{
    var path = context.Request.Path.Value ?? "";
    // Prefix test is case-insensitive, so /API/... is also treated as an API request here.
    var isApiRequest = path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase);

    // OPTIONS requests are never counted, so CORS preflights cannot use up a client's allowance.
    if (isApiRequest && context.Request.Method != HttpMethods.Options)
    {
        var limiter = context.RequestServices.GetRequiredService<ApiRateLimiter>();
        // GET /api/auth/me is singled out because it gets its own, looser window.
        var getMe = HttpMethods.IsGet(context.Request.Method)
            && path.Equals("/api/auth/me", StringComparison.OrdinalIgnoreCase);
        // Limit and window in seconds: GET /api/auth/me gives 300 per 300 s, other GETs 120 per 60
        // s, POST /api/auth/login 12 per 300 s, and any other non-GET 60 per 60 s.
        var (limit, seconds) = HttpMethods.IsGet(context.Request.Method)
            ? getMe ? (300, 300) : (120, 60)
            : path.Equals("/api/auth/login", StringComparison.OrdinalIgnoreCase) ? (12, 300) : (60, 60);
        // Named buckets give separate counters: "login" for the login path, "invoice-save" for
        // non-GET paths containing /sales/invoices, "auth-session" for GET /api/auth/me; every
        // other request uses the empty bucket.
        var bucket = path.Equals("/api/auth/login", StringComparison.OrdinalIgnoreCase) ? "login" : path.Contains("/sales/invoices", StringComparison.OrdinalIgnoreCase) && !HttpMethods.IsGet(context.Request.Method) ? "invoice-save" : getMe ? "auth-session" : string.Empty;
        // Keyed by client IP (null when the connection has none), method and bucket; a false
        // result means this request is over the limit for its window.
        var allowed = limiter.Consume(context.Connection.RemoteIpAddress?.ToString(), context.Request.Method, bucket, limit, TimeSpan.FromSeconds(seconds));
        if (!allowed)
        {
            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            context.Response.ContentType = "application/json; charset=utf-8";
            // Retry-After equals the window length, so a blocked login answers 300 and an ordinary
            // GET answers 60; Max keeps it at least 1.
            var retry = Math.Max(1, seconds);
            context.Response.Headers["Retry-After"] = retry.ToString();
            // GET callers also receive retryAfterSeconds in the JSON so the front end can wait
            // without parsing the header.
            if (HttpMethods.IsGet(context.Request.Method))
            {
                await context.Response.WriteAsJsonAsync(new { message = $"الطلبات كثيرة جداً. انتظر {retry} ثانية.", retryAfterSeconds = retry });
                return;
            }
            await context.Response.WriteAsJsonAsync(new { message = $"تم إيقاف إرسال الطلبات مؤقتاً لحماية النظام. حاول بعد {retry} ثانية." });
            return;
        }
    }

    // Every API path outside this list needs the platform to report ready; health, safety, setup,
    // update install and all /api/platform/ and /api/license/ routes stay open so an unlicensed
    // install can still be set up and activated.
    if (isApiRequest
        && !path.Equals("/api/health", StringComparison.OrdinalIgnoreCase)
        && !path.Equals("/api/safety", StringComparison.OrdinalIgnoreCase)
        && !path.Equals("/api/setup/status", StringComparison.OrdinalIgnoreCase)
        && !path.Equals("/api/setup/test-connection", StringComparison.OrdinalIgnoreCase)
        && !path.Equals("/api/setup/initialize", StringComparison.OrdinalIgnoreCase)
        && !path.Equals("/api/update/install", StringComparison.OrdinalIgnoreCase)
        && !path.StartsWith("/api/platform/", StringComparison.OrdinalIgnoreCase)
        && !path.StartsWith("/api/license/", StringComparison.OrdinalIgnoreCase))
    {
        var platform = context.RequestServices.GetRequiredService<PlatformIntegrationService>();
        // Checked on every gated request; rate limiting has already run, so rejected calls still
        // count against the limits above.
        if (!await platform.IsReadyAsync(context.RequestAborted))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsJsonAsync(new { message = "النظام غير مربوط بخادم الترخيص المركزي." });
            return;
        }
    }

    // Browser security headers go only on non-API responses such as the static pages.
    if (!isApiRequest)
    {
        context.Response.Headers["X-Content-Type-Options"] = "nosniff";
        context.Response.Headers["Referrer-Policy"] = "same-origin";
        // Camera and payment are allowed for the site's own origin; microphone and geolocation are
        // turned off.
        context.Response.Headers["Permissions-Policy"] = "camera=(self), microphone=(), geolocation=(), payment=(self)";
        context.Response.Headers["X-Frame-Options"] = "SAMEORIGIN";
        // HSTS with a one-year max-age.
        context.Response.Headers["Strict-Transport-Security"] = "max-age=31536000";
    }

    // Matches any GET ending in /settings/logo, with or without the /api prefix. When the gateway
    // reports it wrote the logo, the pipeline stops; when it returns false the request continues
    // to the normal routes.
    if (HttpMethods.IsGet(context.Request.Method)
        && (context.Request.Path.Value ?? "").EndsWith("/settings/logo", StringComparison.OrdinalIgnoreCase)
        && await context.RequestServices.GetRequiredService<IOracleSalesGateway>().StreamCompanyLogoAsync(context.Response, context.RequestAborted))
        return;

    await next();
});

// Adds index.html to the names looked for when a request names a directory.
DefaultFilesOptions defaultOptions = new();
defaultOptions.DefaultFileNames.Add("index.html");

// Runs from OnPrepareResponse for each static file served through staticOptions.
static void ApplyStaticWithoutSeekableBody(HttpContext context)
{
    var path = context.Request.Path.Value ?? "";
    // Acts only on GET requests for paths ending in .pdf; every other request returns with the
    // response untouched.
    if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || !HttpMethods.IsGet(context.Request.Method))
        return;
    var stream = context.Response.Body;
    // The body stream is replaced only when it reports CanSeek; the original stream is then
    // disposed once the response has completed.
    if (stream.CanSeek)
    {
        context.Response.Body = new MemoryStream();
        context.Response.OnCompleted(async () =>
        {
            await stream.DisposeAsync();
        });
    }
}

StaticFileOptions staticOptions = new()
{
    OnPrepareResponse = c =>
    {
        // HTML files are marked no-store and no-cache so browsers fetch the current index.html;
        // other static files keep the default caching headers.
        if (c.File.PhysicalPath?.EndsWith(".html", StringComparison.OrdinalIgnoreCase) == true)
        {
            c.Context.Response.Headers.CacheControl = "no-store";
            c.Context.Response.Headers.Pragma = "no-cache";
        }
        ApplyStaticWithoutSeekableBody(c.Context);
    }
};

// Must come before UseStaticFiles: it only rewrites a directory request to its default file, and
// UseStaticFiles then serves that file.
app.UseDefaultFiles(defaultOptions);
// Static files are served before endpoint routing, so a file on disk wins over an API route or the
// fallback with the same path.
app.UseStaticFiles(staticOptions);
// Captured by the setup/initialize endpoint, which sets it to true after a successful connection
// test.
var initialized = false;

// مسارات الإعداد الأولي، معلومات الأمان، والفحص الحي
app.MapGet("/api/health", () => Results.Ok(new
{
    status = "healthy",
    application = "مؤسسة المثال التجارية",
    product = DalviVexProduct.Name,
    version = OtaManifestService.CurrentVersion,
    buildDate = typeof(Program).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
        .OfType<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "BuildTimeUtc")?.Value,
    fileVersion = typeof(Program).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyFileVersionAttribute), false)
        .OfType<System.Reflection.AssemblyFileVersionAttribute>()
        .FirstOrDefault()?.Version,
    sha256 = typeof(Program).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
        .OfType<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "SetupSHA256")?.Value,
    author = DalviVexProduct.Author,
    time = DateTime.Now.ToString("o")
}));

// Reports backup and restore as available together with retention and scheduler state computed
// from the content root.
app.MapGet("/api/safety", (IWebHostEnvironment env) => Results.Ok(new
{
    backup = true,
    restore = true,
    retention = SafetyService.Status(env),
    scheduler = SafetyService.SchedulerStatus(env)
}));

app.MapPost("/api/setup/test-connection", async (SetupConnectionRequest request, IConfiguration cfg, IWebHostEnvironment env) =>
{
    // Tests exactly the credentials sent, with an empty string as the fourth argument; nothing is
    // stored by this route.
    var health = await OracleSalesGateway.TestConnectionAsync(request, cfg, env, "", exactUser: true);
    // A failed test returns 503 with the gateway's message as the problem detail.
    if (!health.Connected)
        return Results.Problem(health.Message, statusCode: StatusCodes.Status503ServiceUnavailable);
    return Results.Ok(health);
});

app.MapPost("/api/setup/initialize", async (SetupConnectionRequest request, IConfiguration cfg, IWebHostEnvironment env) =>
{
    // Connection details are stored first and then merged with the running configuration, so
    // values the request leaves out fall back to existing configuration.
    var secureConfig = OracleSalesGateway.StoreSecureConnection(request, cfg, env);
    var merged = new MergedConfiguration(secureConfig, cfg);
    // requireCredentials is false so the stored settings can be read back even when no user or
    // password was supplied.
    var opts = OracleSalesGateway.ReadConnection(merged, env, "", null, requireCredentials: false);
    // Writes the resulting .env updates; a failure ends the request with a problem response
    // carrying the exception message, before any connection test.
    try { DotEnvLoader.Save(opts.DotEnvUpdates, opts.ContentRoot); }
    catch (Exception ex) { return Results.Problem($"تعذر حفظ ملف الإعداد: {ex.Message}"); }

    // Reads the settings back from the store and tests those, so success confirms what was saved
    // rather than what the client sent.
    var after = OracleSalesGateway.ReadConnectionFromStore(env.ContentRootPath);
    // Blank data source, user, password and service name become null for the test; the remaining
    // fields are passed as stored.
    var health = await OracleSalesGateway.TestConnectionAsync(new SetupConnectionRequest(
        string.IsNullOrWhiteSpace(after.DataSource) ? null : after.DataSource,
        string.IsNullOrWhiteSpace(after.UserId) ? null : after.UserId,
        string.IsNullOrWhiteSpace(after.Password) ? null : after.Password,
        string.IsNullOrWhiteSpace(after.ServiceName) ? null : after.ServiceName,
        after.Port,
        after.HasExplicitUser,
        after.HasExplicitPassword,
        after.SchemaName,
        after.HostName,
        after.SystemName,
        after.Branch,
        after.CommercialRegister,
        after.AccountantName,
        after.AccountantCode,
        after.TaxNumber,
        after.Address,
        after.City,
        after.District,
        after.PostalCode), cfg, env);
    // Only a working connection marks setup done and re-runs the gateway initialisation against
    // the new settings.
    if (health.Connected)
    {
        initialized = true;
        // لا تتجاهل فشل تحديث قاعدة الترخیص: كان هناك توقيع سيرفر قديم.
        await app.Services.GetRequiredService<IOracleSalesGateway>().InitializeAsync();
    }
    // A failed test after saving answers 502, unlike the 503 of the test-only route; the settings
    // remain saved either way.
    return health.Connected
        ? Results.Ok(health)
        : Results.Problem(health.Message, statusCode: StatusCodes.Status502BadGateway);
});

app.MapPost("/api/platform/activate", async (ActivationRequest request, IConfiguration cfg, IWebHostEnvironment env, PlatformIntegrationService platform, SetupApiClient setupApi, IOracleSalesGateway gateway, CancellationToken ct) =>
{
    // A blank or missing key is rejected before the platform is contacted.
    if (string.IsNullOrWhiteSpace(request.ActivationKey))
        return Results.ValidationProblem(new Dictionary<string, string[]> { ["activationKey"] = ["مفتاح التفعيل مطلوب."] });
    // The installation origin is looked up from the gateway and handed to activation together with
    // the request.
    try { return Results.Ok(await platform.ActivateAsync(request, ct, await gateway.GetInstallationOriginAsync(ct))); }
    catch (Exception ex)
    {
        // Any exception is turned into a failure status that selects both the public message and
        // the HTTP code, so exception text is not returned to the caller.
        var status = platform.Failure(ex);
        return Results.Problem(PlatformIntegrationService.PublicMessageForStatus(status), statusCode: PlatformIntegrationService.HttpStatusForFailure(status));
    }
}).AllowAnonymous();

app.MapGet("/api/platform/status", async (PlatformIntegrationService platform, IOracleSalesGateway gateway, CancellationToken ct) =>
{
    // Every status read first registers the current installation origin with the platform.
    await platform.RegisterInstallationOriginAsync(await gateway.GetInstallationOriginAsync(ct), ct);
    return Results.Ok(await platform.GetStatusAsync(ct));
}).AllowAnonymous();
// The with expression overwrites InstallationOrigin with the server's own value, so whatever the
// client put in that field is ignored.
app.MapPost("/api/license/activate", async (LicenseActivationRequest request, SoftwareLicenseService service, IOracleSalesGateway gateway, CancellationToken ct) =>
{
    if (string.IsNullOrWhiteSpace(request.ActivationKey))
        return Results.ValidationProblem(new Dictionary<string, string[]> { ["activationKey"] = ["رمز التنشيط مطلوب."] });
    var origin = await gateway.GetInstallationOriginAsync(ct);
    var result = await service.ActivateAsync(request with { InstallationOrigin = origin }, ct);
        // Errors are joined with single spaces into one detail string and returned as 403.
        if (!result.Ok) return Results.Problem(string.Join(" ", result.Errors), statusCode: StatusCodes.Status403Forbidden);
    return Results.Ok(new { requestNo = result.RequestNo, orderNo = result.OrderNo, reference = result.Reference, message = result.Message });
}).AllowAnonymous();
// Same origin override as activation, but a failed submission answers 400 instead of 403.
app.MapPost("/api/license/activation-request/submit", async (LicenseActivationRequest request, SoftwareLicenseService service, IOracleSalesGateway gateway, CancellationToken ct) =>
{
    var origin = await gateway.GetInstallationOriginAsync(ct);
    var result = await service.SubmitActivationRequestAsync(request with { InstallationOrigin = origin }, ct);
    if (!result.Ok)
        return Results.Problem(string.Join(" ", result.Errors), statusCode: StatusCodes.Status400BadRequest);
    return Results.Ok(new
    {
        requestNo = result.RequestNo,
        orderNo = result.OrderNo,
        reference = result.Reference,
        message = result.Message
    });
}).AllowAnonymous();

// Reads trial request status with no input and no permission check.
app.MapGet("/api/license/trial-request/status", async (SoftwareLicenseService service, CancellationToken ct) => Results.Ok(await service.GetTrialRequestStatusAsync(ct))).AllowAnonymous();
app.MapPost("/api/license/request-trial", async (LicenseTrialKeyRequest request, SoftwareLicenseService service, IOracleSalesGateway gateway, CancellationToken ct) =>
{
    var origin = await gateway.GetInstallationOriginAsync(ct);
    // The trial request also gets the server's installation origin; failures come back as
    // validation errors under "license".
    var result = await service.RequestTrialKeyAsync(request with { InstallationOrigin = origin }, ct);
    return result.Ok ? Results.Ok(new { requestNo = result.RequestNo, reference = result.Reference, message = result.Message }) : Results.ValidationProblem(new Dictionary<string, string[]> { ["license"] = result.Errors.ToArray() });
}).AllowAnonymous();
app.MapPost("/api/license/deactivate", async (SoftwareLicenseService service, CancellationToken ct) =>
{
    // Removes the activation on this machine; it always answers 200 once the call returns without
    // throwing.
    await service.DeactivateCurrentAsync(ct);
    return Results.Ok(new { message = "تم إلغاء التفعيل على هذا الجهاز." });
}).AllowAnonymous();

app.MapGet("/api/platform/modules", async (HttpContext http, PlatformIntegrationService platform, CancellationToken ct) =>
{
    // Only a request carrying exactly one X-Internal-Verify value gets a signed manifest; a null
    // signature answers 401. No header, or several values, falls through to the plain module list.
    if (http.Request.Headers.TryGetValue("X-Internal-Verify", out var verify) && verify.Count == 1)
    {
        var signature = await platform.SignModuleManifestAsync(verify[0]!, ct);
        return signature is null ? Results.Unauthorized() : Results.Ok(signature);
    }
    return Results.Ok(await platform.GetModulesAsync(ct));
}).AllowAnonymous();

// APIs الحسابات النشطة
app.MapPost("/api/auth/bootstrap/activate", async (DalviVex.Api.Contracts.BootstrapActivationRequest request, PlatformIntegrationService platform, IOracleSalesGateway gateway, CancellationToken ct) =>
{
    var origin = await gateway.GetInstallationOriginAsync(ct);
    // The requested key is normalised before it is sent, and the key in the reply is shown again
    // in hyphenated form.
    var result = await platform.ActivateBootstrapAsync(request with { RequestedKey = TrialLicenseKey.NormalizeForSubmission(request.RequestedKey) }, origin, ct);
    return result.Ok ? Results.Ok(new { requestId = result.RequestId, referenceNo = result.ReferenceNo, requestedKey = TrialLicenseKey.WithHyphens(result.RequestedKey), message = result.Message }) : Results.ValidationProblem(new Dictionary<string, string[]> { ["license"] = result.Errors.ToArray() });
});
// The four string parameters are not in the route, so minimal APIs bind them from the query
// string.
app.MapPost("/api/auth/initial-admin/create", async (string adminName, string adminLogin, string adminPassword, string activationReference, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
{
    // Only one initial admin can be created; once the gateway reports it done, this route refuses.
    if (await gateway.GetInitialAdminCompletedAsync(ct))
        return Results.ValidationProblem(new Dictionary<string, string[]> { ["admin"] = ["تم إنشاء مدير النظام مسبقاً."] });
    var obligations = await platform.GetBootstrapSetupObligationsAsync(ct);
    // The activation reference has to match the bootstrap record, which ties admin creation to the
    // setup that was activated.
    if (!obligations.ReferenceMatches(activationReference))
        return Results.ValidationProblem(new Dictionary<string, string[]> { ["activationReference"] = ["مرجع التفعيل المقدم لمنشأة إعداد مختلفة."] });
    // When obligations are not ready their notes are returned; with no notes, one default message
    // is used so the error list is never empty.
    if (!obligations.AllReady)
        return Results.ValidationProblem(new Dictionary<string, string[]> { ["obligations"] = obligations.Notes.DefaultIfEmpty("يجب تثبيت ذمم العملاء/الموردين قبل الدخول الأول.").ToArray() });
    // Created as an active user with the "ADMIN" role; the bootstrap is marked complete only after
    // the user exists, using the new user number.
    var user = await gateway.CreateInitialAdminAsync(new CreateUserRequest(adminName, adminLogin, adminPassword, "ADMIN", true), ct);
    await platform.CompleteBootstrapSetupAsync(gateway, user.UserNo, ct);
    return Results.Ok(user);
});
// Passes the gateway's returned text straight back as the message.
app.MapPost("/api/auth/extend-trial", async (IOracleSalesGateway gateway, CancellationToken ct) => Results.Ok(new { message = await gateway.ExtendReachedTrialAsync(ct) })).AllowAnonymous();
app.MapGet("/api/auth/initial-admin-status", async (IOracleSalesGateway gateway, CancellationToken ct) => Results.Ok(new { completed = await gateway.GetInitialAdminCompletedAsync(ct) })).AllowAnonymous();
app.MapGet("/api/auth/companies", async (PlatformIntegrationService platform, IOracleSalesGateway gateway, string? loginKey, CancellationToken ct) =>
{
    // Gateway initialisation is repeated on each call before companies are listed.
    await gateway.InitializeAsync();
    // Companies known to the gateway win; platform companies are considered only when this list is
    // empty.
    var gatewayBranches = await gateway.GetLoginCompaniesAsync(loginKey, ct);
    if (gatewayBranches.Count > 0)
        return Results.Ok(gatewayBranches);

    // Without a login key the platform list is returned as is.
    if (string.IsNullOrWhiteSpace(loginKey))
        return Results.Ok(await platform.GetLoginCompaniesAsync(ct));

    // لا نعرض شركات المنصة إلاّ عند تطابق المستخدم والرقم السري على مستوى الشركة.
    var login = await gateway.LoginAsync(new LoginRequest(loginKey, string.Empty), ct);
    // The login key is checked with an empty password; only a successful check reveals platform
    // companies, otherwise the reply is an empty array rather than an error.
    return login.Ok ? Results.Ok(await platform.GetLoginCompaniesAsync(ct)) : Results.Ok(Array.Empty<LoginCompanyRow>());
}).AllowAnonymous();
app.MapPost("/api/auth/login", async (LoginRequest request, IOracleSalesGateway gateway, AuthSecurity auth, CancellationToken ct) =>
{
    var result = await gateway.LoginAsync(request, ct);
    // A failed login returns the whole result with 401 so the client can show the gateway's
    // reason.
    if (!result.Ok) return Results.Json(result, statusCode: StatusCodes.Status401Unauthorized);
    // Tokens carry the user number and admin flag taken from the login result.
    var issued = new SessionTokens(auth.Issue(result.User!.UserNo, result.User.IsAdmin));
    return Results.Json(result with { Tokens = issued }, statusCode: StatusCodes.Status200OK);
});
app.MapPost("/api/auth/refresh", async (RefreshRequest request, IOracleSalesGateway gateway, AuthSecurity auth, CancellationToken ct) =>
{
    // A null result means the refresh token was rejected, and the caller must log in again.
    var token = auth.ValidateRefresh(request.RefreshToken);
    if (token is null) return Results.Json(new LoginResult(false, "انتهت جلسة النظام وتسجيل الدخول مطلوب مرة أخرى."), statusCode: StatusCodes.Status401Unauthorized);
    // The user is reloaded from the database, so a user disabled since the last login gets 403 and
    // the new tokens carry the current admin flag.
    var user = await gateway.GetUserAsync(token.UserNo, ct);
    if (user is null || !user.Active) return Results.Json(new LoginResult(false, "المستخدم غير تفعيل."), statusCode: StatusCodes.Status403Forbidden);
    return Results.Ok(new LoginResult(true, null, user, [], null, new SessionTokens(auth.Issue(user.UserNo, user.IsAdmin))));
}).AllowAnonymous();
app.MapGet("/api/auth/me", async (HttpContext http, IOracleSalesGateway gateway, CancellationToken ct) =>
{
    // The user number comes from the request context, not from anything the client sends in the
    // body.
    var user = await gateway.GetUserAsync(AppRequest.ResolveUserNoForHttp(http), ct);
    // Admins get an empty permission list in the reply; other users get their stored permissions.
    return user is null ? Results.Unauthorized() : Results.Ok(user with { Permissions = user.IsAdmin ? [] : user.Permissions });
});
// The only route in this file that calls RequireAuthentication.
app.MapPost("/api/auth/logout", (AuthSecurity auth) => Results.Ok(new { pdfPath = auth.BuildLogoutCookie() })).RequireAuthentication();
app.MapPost("/api/auth/change-password", async (ChangePasswordRequest request, IOracleSalesGateway gateway, HttpContext http, CancellationToken ct) =>
{
    // UserNo is overwritten with the caller's number taken from the request context, so a body
    // naming another user has no effect.
    var result = await gateway.ChangePasswordAsync(request with { UserNo = AppRequest.ResolveUserNoForHttp(http) }, ct);
    return result.Ok ? Results.Ok(result) : Results.ValidationProblem(new Dictionary<string, string[]> { ["password"] = [result.Message] });
});
// The same override applies here: the secret check is always recorded against the calling user.
app.MapPost("/api/sales/customers/{customerId:long}/verify-secret", async (long customerId, CustomerSecretVerificationRequest request, IOracleSalesGateway gateway, HttpContext http, CancellationToken ct) =>
{
    var result = await gateway.VerifyCustomerSecretAsync(customerId, request with { UserNo = AppRequest.ResolveUserNoForHttp(http) }, ct);
    return result.Ok ? Results.Ok() : Results.ValidationProblem(new Dictionary<string, string[]> { ["secret"] = [result.Message] });
});

// APIs الإعدادات والدعم الفني
app.MapGet("/api/settings/backups", (HttpContext http, IWebHostEnvironment env, AuthSecurity auth) => _ = ActorService.RequirePermission(http, auth, "settings.backup") is null
    ? Task.FromResult(Results.Forbid())
    : Task.FromResult(Results.Ok(SafetyService.List(env))));
// A null RequestRepresents a backup with the service's own defaults; the client IP is passed along
// with it.
app.MapPost("/api/settings/backups", async (BackupRequest? request, IWebHostEnvironment env, IOracleSalesGateway gateway, HttpContext http, AuthSecurity auth, CancellationToken ct) =>
{
    if (ActorService.RequirePermission(http, auth, "settings.backup") is null) return Results.Forbid();
    var result = await SafetyService.BackupAsync(env, http.Connection.RemoteIpAddress?.ToString(), gateway, request, ct);
    return result.Ok ? Results.Ok(result) : Results.Problem(result.Message);
});
app.MapPost("/api/settings/restore", async (RestoreRequest request, IWebHostEnvironment env, IOracleSalesGateway gateway, HttpContext http, AuthSecurity auth, CancellationToken ct) =>
{
    // Restore uses its own permission, "settings.restore", separate from "settings.backup".
    if (ActorService.RequirePermission(http, auth, "settings.restore") is null) return Results.Forbid();
    var result = await SafetyService.RestoreAsync(env, http.Connection.RemoteIpAddress?.ToString(), request, gateway, ct);
    return result.Ok ? Results.Ok(result) : Results.Problem(result.Message);
});
// Deleting a backup needs "settings.backup"; a name the service cannot delete answers 404.
app.MapDelete("/api/settings/backups/{fileName}", (string fileName, IWebHostEnvironment env, HttpContext http, AuthSecurity auth) => _ = ActorService.RequirePermission(http, auth, "settings.backup") is null
    ? Task.FromResult(Results.Forbid())
    : Task.FromResult(SafetyService.Delete(env, fileName) ? Results.NoContent() : Results.NotFound()));
// Every remote-support route needs "support.remote" and passes the installation origin; register,
// activate, promote, accept and complete also pass "CUSTOMER_REQUEST".
app.MapGet("/api/support/remote/status", async (HttpContext http, AuthSecurity auth, SupportTunnelService tunnel, IOracleSalesGateway gateway, CancellationToken ct) => ActorService.RequirePermission(http, auth, "support.remote") is null
    ? Results.Forbid()
    : Results.Ok(await tunnel.StatusAsync(await gateway.GetInstallationOriginAsync(ct), ct)));
app.MapPost("/api/support/remote/register", async (SupportTunnelService tunnel, IOracleSalesGateway gateway, HttpContext http, AuthSecurity auth, CancellationToken ct) => ActorService.RequirePermission(http, auth, "support.remote") is null
    ? Results.Forbid()
    : Results.Ok((await tunnel.RegisterAsync("CUSTOMER_REQUEST", await gateway.GetInstallationOriginAsync(ct), ct: ct)).Status));
app.MapPost("/api/support/remote/activate", async (SupportTunnelService tunnel, IOracleSalesGateway gateway, HttpContext http, AuthSecurity auth, CancellationToken ct) =>
    ActorService.RequirePermission(http, auth, "support.remote") is null
        ? Results.Forbid()
        : Results.Ok(await tunnel.ActivateRemoteAccessAsync("CUSTOMER_REQUEST", await gateway.GetInstallationOriginAsync(ct), ct)));
app.MapPost("/api/support/remote/promote", async (SupportTunnelService tunnel, IOracleSalesGateway gateway, HttpContext http, AuthSecurity auth, CancellationToken ct) =>
    ActorService.RequirePermission(http, auth, "support.remote") is null
        ? Results.Forbid()
        : Results.Ok(await tunnel.PromoteAsync("CUSTOMER_REQUEST", await gateway.GetInstallationOriginAsync(ct), ct)));
app.MapPost("/api/support/accept/{requestId:long}", async (long requestId, SupportTunnelService tunnel, IOracleSalesGateway gateway, HttpContext http, AuthSecurity auth, CancellationToken ct) => ActorService.RequirePermission(http, auth, "support.remote") is null
    ? Results.Forbid()
    : Results.Ok(await tunnel.AcceptAsync(requestId, "CUSTOMER_REQUEST", await gateway.GetInstallationOriginAsync(ct), ct)));
app.MapPost("/api/support/complete/{requestId:long}", async (long requestId, SupportTunnelService tunnel, IOracleSalesGateway gateway, HttpContext http, AuthSecurity auth, CancellationToken ct) => ActorService.RequirePermission(http, auth, "support.remote") is null
    ? Results.Forbid()
    : Results.Ok(await tunnel.CompleteAsync(requestId, "CUSTOMER_REQUEST", await gateway.GetInstallationOriginAsync(ct), ct)));
// Status and check both run the same status query; neither needs authentication.
app.MapGet("/api/update/status", async (OtaUpdateInstaller installer, CancellationToken ct) => Results.Ok(await installer.StatusAsync(ct))).AllowAnonymous();
app.MapPost("/api/update/check", async (OtaUpdateInstaller installer, CancellationToken ct) => Results.Ok(await installer.StatusAsync(ct))).AllowAnonymous();
app.MapPost("/api/update/install", async (HttpContext http, OtaUpdateInstaller installer, AuthSecurity _, CancellationToken ct) =>
{
    // Origin is the browser-sent header; an empty header makes the local check below fail.
    var origin = http.Request.Headers.Origin.ToString();
    var local = (origin.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase) || origin.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase))
        && http.Connection.RemoteIpAddress is { } remoteIp && IPAddress.IsLoopback(remoteIp);
    // The first-setup path also needs X-First-Setup exactly "1" and no cookie containing
    // "sp_auth=", so a browser that is already signed in must go through the admin check.
    var firstSetup = http.Request.Headers.TryGetValue("X-First-Setup", out var value) && value.ToString() == "1" && local && !http.Request.Headers.Cookie.Any(c => c?.Contains("sp_auth=", StringComparison.OrdinalIgnoreCase) == true);
    var validated = AdminAccess.RequireAdminForHttp(http);
    // The install is prepared for an admin or for a local first-setup request; everyone else is
    // forbidden.
    if (validated is null && !firstSetup) return Results.Forbid();
    var result = await installer.PrepareAsync(ct);
    // Success tells the client that a restart is the next step; this route does not restart
    // anything itself.
    return result.Ok ? Results.Ok(new { message = result.Message, nextStep = "restart" }) : Results.Problem(result.Message);
}).AllowAnonymous();
app.MapPost("/api/update/restart", async (OtaUpdateInstaller installer, IHostApplicationLifetime lifetime, HttpContext http, AuthSecurity _, CancellationToken ct) =>
{
    if (AdminAccess.RequireAdminForHttp(http) is null) return Results.Forbid();
    // The restart goes ahead when preparation succeeded, or when it failed only with the message
    // that the service installer is already up to date.
    var result = await installer.PrepareRestartAsync(ct);
    if (!result.Ok && result.Message != "مثبت الخدمة نفسه محدث.")
        return Results.Problem(result.Message);
    // Shutdown is scheduled 800 ms later on a background task so this response can reach the
    // client before the host stops.
    _ = Task.Run(async () =>
    {
        await Task.Delay(800);
        lifetime.StopApplication();
    });
    return Results.Ok(new { message = result.Message });
});

// الرصيد المبدئي للمواد
app.MapGet("/api/purchases/openingStock", async (int customerId, IOracleSalesGateway gateway, CancellationToken ct) => Results.Ok((await gateway.GetOpeningStock(customerId, ct)).ToList()));
// Same gateway call as the purchases route; both return opening stock for the customerId from the
// query string.
app.MapGet("/api/sales/openingStock", async (int customerId, IOracleSalesGateway gateway, CancellationToken ct) => Results.Ok((await gateway.GetOpeningStock(customerId, ct)).ToList()));

// APIs إدارية منقولة بصلاحيات Oracle-only المخصصة
app.MapGet("/api/reports/sales-movements", async (HttpContext http, DateTime? fromDate, DateTime? toDate, int? customerId, int? userNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    ActorService.RequirePermission(http, "reports.movements") is null ? Results.Forbid() : Results.Ok((await gateway.GetSalesMovementsAsync(fromDate, toDate, customerId, userNo, ct)).ToList()));
// The user number is a query parameter on this POST and is passed to the gateway unchanged.
app.MapPost("/api/food-centre/remittance-entry", async (long userNo, System.Threading.CancellationToken ct, IOracleSalesGateway gateway) =>
    Results.Ok(await gateway.GetFoodCentreRemittanceEntryAsync(userNo, ct)));
app.MapPost("/api/food-centre/remittance", async (FoodCentreRemittanceRequest request, IOracleSalesGateway gateway, System.Threading.CancellationToken ct) =>
{
    var result = await gateway.CreateFoodCentreRemittanceAsync(request, ct);
    // A failed remittance returns the gateway's message as a validation error under "remittance".
    return result.Ok ? Results.Ok(result) : Results.ValidationProblem(new Dictionary<string, string[]> { ["remittance"] = [result.Message] });
});
app.MapGet("/api/food-centre/remittance-menu", async (System.Threading.CancellationToken ct, IOracleSalesGateway gateway) => Results.Ok(await gateway.GetFoodCentreRemittanceMenuAsync(ct)));
// Whatever the gateway returns is sent back as is.
app.MapPost("/api/food-centre/remittance-menu", async (FoodCentreMenuPriceRequest request, IOracleSalesGateway gateway, System.Threading.CancellationToken ct) =>
{
    var saved = await gateway.SaveFoodCentreRemittanceMenuPriceAsync(request, ct);
    return Results.Ok(saved);
});
// Both dates are required query parameters; the result is materialised into a list before
// serialising.
app.MapGet("/api/food-centre/remittances", async (DateTime fromDate, DateTime toDate, IOracleSalesGateway gateway, System.Threading.CancellationToken ct) => Results.Ok((await gateway.GetFoodCentreRemittancesAsync(fromDate, toDate, ct)).ToList()));
app.MapPost("/api/food-centre/remittances/{remittanceId:long}/confirm", async (long remittanceId, FoodCentreRemittanceConfirmationRequest request, IOracleSalesGateway gateway, System.Threading.CancellationToken ct) =>
{
    // Confirmation uses the same error shape as creation.
    var result = await gateway.ConfirmFoodCentreRemittanceAsync(remittanceId, request, ct);
    return result.Ok ? Results.Ok(result) : Results.ValidationProblem(new Dictionary<string, string[]> { ["remittance"] = [result.Message] });
});
// These lookup lists are returned as materialised lists with no permission check.
app.MapGet("/api/reports/companies", async (IOracleSalesGateway gateway, System.Threading.CancellationToken ct) => Results.Ok((await gateway.GetCompaniesAsync(ct)).ToList()));
app.MapGet("/api/reports/branches", async (IOracleSalesGateway gateway, System.Threading.CancellationToken ct) => Results.Ok((await gateway.GetBranchesAsync(ct)).ToList()));
app.MapGet("/api/reports/users", async (IOracleSalesGateway gateway, System.Threading.CancellationToken ct) => Results.Ok((await gateway.GetUsersAsync(ct)).ToList()));
app.MapGet("/api/reports/centers", async (IOracleSalesGateway gateway, System.Threading.CancellationToken ct) => Results.Ok((await gateway.GetCentersAsync(ct)).ToList()));
app.MapGet("/api/reports/invoice-types", async (IOracleSalesGateway gateway, System.Threading.CancellationToken ct) => Results.Ok((await gateway.GetInvoiceTypesAsync(ct)).ToList()));
// Report routes call the two-argument RequirePermission, each with its own key;
// "reports.movements" is shared by sales-movements, movement and agent-ledger.
app.MapGet("/api/reports/daily", async (HttpContext http, DateTime fromDate, DateTime toDate, int? centerId, int? userNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    ActorService.RequirePermission(http, "reports.daily") is null ? Results.Forbid() : Results.Ok((await gateway.GetDailySalesReportAsync(fromDate, toDate, centerId, userNo, ct)).ToList()));
app.MapGet("/api/reports/movement", async (HttpContext http, DateTime fromDate, DateTime toDate, int? customerId, int? userNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    ActorService.RequirePermission(http, "reports.movements") is null ? Results.Forbid() : Results.Ok((await gateway.GetMovementReportAsync(fromDate, toDate, customerId, userNo, ct)).ToList()));
app.MapGet("/api/reports/detailed", async (HttpContext http, DateTime fromDate, DateTime toDate, int? customerId, int? centerId, int? userNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    ActorService.RequirePermission(http, "reports.detailed") is null ? Results.Forbid() : Results.Ok((await gateway.GetItemDetailReportAsync(fromDate, toDate, customerId, centerId, userNo, ct)).ToList()));
app.MapGet("/api/reports/customer-balances", async (HttpContext http, DateTime asOfDate, IOracleSalesGateway gateway, CancellationToken ct) =>
    ActorService.RequirePermission(http, "reports.balances") is null ? Results.Forbid() : Results.Ok((await gateway.GetCustomerBalancesAsync(asOfDate, ct)).ToList()));
app.MapGet("/api/reports/agent-ledger", async (HttpContext http, DateTime fromDate, DateTime toDate, int? userNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    ActorService.RequirePermission(http, "reports.movements") is null ? Results.Forbid() : Results.Ok((await gateway.GetCustomerAgentLedgerAsync(fromDate, toDate, userNo, ct)).ToList()));
// Availability takes no filter and needs "reports.availability".
app.MapGet("/api/reports/item-availability", async (HttpContext http, IOracleSalesGateway gateway, CancellationToken ct) =>
    ActorService.RequirePermission(http, "reports.availability") is null ? Results.Forbid() : Results.Ok((await gateway.GetItemAvailabilityAsync(ct)).ToList()));
// months is a required query parameter passed to the expiry report as is.
app.MapGet("/api/reports/expiry", async (HttpContext http, int months, IOracleSalesGateway gateway, CancellationToken ct) =>
    ActorService.RequirePermission(http, "reports.expiry") is null ? Results.Forbid() : Results.Ok((await gateway.GetExpiryReportAsync(months, ct)).ToList()));
app.MapGet("/api/stock/unit-conversions/{itemId:int}", async (int itemId, IOracleSalesGateway gateway, CancellationToken ct) => Results.Ok(await gateway.GetItemUnitConversionAsync(itemId, ct)));
// A missing body or blank Kind is rejected with 400 before the export service is called.
app.MapPost("/api/reports/export", async (ReportExportRequest request, ReportExportService export, CancellationToken ct) =>
    request is null || string.IsNullOrWhiteSpace(request.Kind)
        ? Results.BadRequest(new { message = "الرجاء اختيار نوع التقرير أولاً." })
        : Results.Ok(await export.CreatePdfAsync(request, ct)));

// APIs الفواتير والطباعة والإرفاقات
app.MapGet("/api/sales/invoices/{invoiceId:long}/print", async (long invoiceId, IOracleSalesGateway gateway, InvoicePdfService pdf, CancellationToken ct) =>
{
    // The invoice has to exist before a PDF is built; the loaded header also supplies the
    // creator's user number for the link.
    var r = await gateway.GetInvoiceForPrintAsync(invoiceId, ct);
    if (r is null) return Results.NotFound();
    // The PDF is generated on every print request, and a false result answers 500.
    var generated = await pdf.GenerateAsync(invoiceId, ct);
    if (!generated) return Results.Problem("تعذر بناء ملف الفاتورة.", statusCode: StatusCodes.Status500InternalServerError);
    // Returns a link to the .pdf route instead of the file, carrying the invoice creator's number
    // as userNo.
    return Results.Ok(new { pdfPath = $"/api/sales/invoices/{invoiceId}/print.pdf?userNo={r.Header.CreatedByUserNo}" });
});
app.MapGet("/api/sales/invoices/{invoiceId:long}/print.pdf", async (long invoiceId, int? userNo, IOracleSalesGateway gateway, InvoicePdfService pdf, CancellationToken ct) =>
{
    // Repeats the existence check and generation, so the file route also works without a prior
    // print call.
    var r = await gateway.GetInvoiceForPrintAsync(invoiceId, ct);
    if (r is null) return Results.NotFound();
    var generated = await pdf.GenerateAsync(invoiceId, ct);
    if (!generated) return Results.Problem("تعذر بناء ملف الفاتورة.", statusCode: StatusCodes.Status500InternalServerError);
    // Generation can succeed and still leave no file at the expected path; that case answers 404
    // through a problem response.
    var fullPath = pdf.GetExistingPath(invoiceId);
    // Range processing is off, so the whole file is always sent.
    return fullPath is null ? Results.Problem("ملف الفاتورة غير متاح.", statusCode: StatusCodes.Status404NotFound) : Results.File(fullPath, "application/pdf", $"invoice-{invoiceId}.pdf", enableRangeProcessing: false);
});
app.MapGet("/api/accounting/vouchers/{voucherNo:long}/document", async (long voucherNo, long userNo, IOracleSalesGateway gateway, ReceiptPdfService pdf, CancellationToken ct) =>
{
    // The voucher is looked up with both the caller-supplied user number and the voucher number;
    // no result answers 404.
    var r = await gateway.GetAccountingVoucherForActionAsync(userNo, voucherNo, ct);
    if (r is null) return Results.NotFound();
    var generated = await pdf.GenerateAsync(voucherNo, ct);
    if (!generated) return Results.Problem("تعذر إنشاء ملف PDF للسند.", statusCode: StatusCodes.Status500InternalServerError);
    // The link hands the same userNo on to the document.pdf route.
    return Results.Ok(new { pdfPath = $"/api/accounting/vouchers/{voucherNo}/document.pdf?userNo={userNo}" });
});
app.MapPost("/api/accounting/vouchers/{voucherNo:long}/send-whatsapp", async (long voucherNo, long userNo, IOracleSalesGateway gateway, ReceiptPdfService pdf, AccountStatementWhatsAppService wa, CancellationToken ct) =>
{
    var voucher = await gateway.GetAccountingVoucherForActionAsync(userNo, voucherNo, ct);
    if (voucher is null) return Results.NotFound();
    var settings = await gateway.GetWhatsAppSettingsAsync(ct);
    // WhatsApp has to be enabled and its password configured; otherwise 409 with a message saying
    // which part is missing.
    if (!settings.Enabled) return Results.Problem("إرسال واتساب غير مفعّل في إعدادات النظام.", statusCode: StatusCodes.Status409Conflict);
    if (!settings.PasswordConfigured) return Results.Problem("إعداد ربط واتساب غير مكتمل.", statusCode: StatusCodes.Status409Conflict);
    // For voucher type 1 (a receipt) the other party is the credit account, for any other type the
    // debit account; e.g. a receipt from account 1200 into cash resolves the phone of 1200.
    var counterpartyAccount = voucher.VoucherType == 1 ? voucher.CreditAccountNo : voucher.DebitAccountNo;
    // When the account has no usable phone the resolver can fall back to the default recipient
    // from settings; UsedInstitutionFallback in the reply reports which one was chosen.
    var recipient = await wa.ResolveAsync(counterpartyAccount, settings.DefaultRecipientPhone, ct);
    if (string.IsNullOrWhiteSpace(recipient.Phone)) return Results.Problem("لا يوجد رقم صالح للعميل أو المورد ولا رقم افتراضي للمؤسسة.", statusCode: StatusCodes.Status400BadRequest);
    var generated = await pdf.GenerateAsync(voucherNo, ct);
    // No message is queued unless the PDF was generated and found on disk.
    var pdfPath = generated ? pdf.GetExistingPath(voucherNo) : null;
    if (pdfPath is null) return Results.Problem("تعذر إنشاء ملف PDF؛ لم يُرسل السند.", statusCode: StatusCodes.Status500InternalServerError);
    var kind = voucher.VoucherType == 1 ? "سند قبض" : "سند صرف";
    // Caption holds the voucher kind, serial number and amount with two decimals, e.g. 150 gives
    // "150.00"; the document type is RECEIPT for type 1 and PAYMENT otherwise.
    await wa.QueueAsync(recipient.Phone, pdfPath, $"{kind} رقم {voucher.SerialNo} — {voucher.Amount:0.00} ر.س", ct, documentType: voucher.VoucherType == 1 ? "RECEIPT" : "PAYMENT");
    // sent is true once the message is queued; actual delivery happens outside this request.
    return Results.Ok(new { sent = true, phone = recipient.Phone, usedInstitution = recipient.UsedInstitutionFallback, pdfPath = $"/api/accounting/vouchers/{voucherNo}/document.pdf?userNo={userNo}" });
});
app.MapPost("/api/accounting/vouchers", async (AccountingVoucherRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
{
    // The platform check runs before anything is written; if it throws, the voucher is not posted.
    await platform.EnsureCanCreateAsync(ct, "accounting.receipts");
    var result = await gateway.PostAccountingVoucherAsync(request, ct);
    // An operation is consumed only after posting returns, keyed by the request id as
    // "voucher:{RequestId}"; if posting throws, nothing is consumed.
    await platform.ConsumeOperationAsync("ACCOUNTING_VOUCHER", $"voucher:{request.RequestId}", ct);
    return Results.Ok(result);
});
app.MapPut("/api/accounting/vouchers/{voucherNo:long}", async (long voucherNo, AccountingVoucherRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
{
    // Updating and deleting vouchers run the same platform check but consume no operation.
    await platform.EnsureCanCreateAsync(ct, "accounting.receipts");
    var result = await gateway.UpdateAccountingVoucherAsync(voucherNo, request, ct);
    return Results.Ok(result);
});
// userNo comes from the query string and is passed with the voucher number to the delete.
app.MapDelete("/api/accounting/vouchers/{voucherNo:long}", async (long voucherNo, long userNo, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
{
    await platform.EnsureCanCreateAsync(ct, "accounting.receipts");
    await gateway.DeleteAccountingVoucherAsync(userNo, voucherNo, ct);
    return Results.NoContent();
});
// Every accounting query takes userNo from the query string; the optional filters pass through as
// null when left out.
app.MapGet("/api/accounting/voucher-report", async (long userNo, DateTime from, DateTime to, int? voucherType, long? accountNo, long? selectedUserNo, long? activityNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    Results.Ok(await gateway.GetVoucherReportAsync(userNo, from, to, voucherType, accountNo, selectedUserNo, activityNo, ct)));
app.MapGet("/api/accounting/tax-declaration", async (long userNo, DateTime from, DateTime to, long? activityNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    Results.Ok(await gateway.GetTaxDeclarationAsync(userNo, from, to, activityNo, ct)));
app.MapGet("/api/accounting/unbalanced-journals", async (long userNo, DateTime? from, DateTime? to, long? activityNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    Results.Ok(await gateway.GetUnbalancedJournalsAsync(userNo, from, to, activityNo, ct)));
app.MapGet("/api/accounting/agent-movement", async (long userNo, DateTime from, DateTime to, long? selectedUserNo, long? activityNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    Results.Ok(await gateway.GetAgentMovementAsync(userNo, from, to, selectedUserNo, activityNo, ct)));
app.MapGet("/api/accounting/agent-closings-period", async (long userNo, DateTime from, DateTime to, long? selectedUserNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    Results.Ok(await gateway.GetAgentClosingsPeriodAsync(userNo, from, to, selectedUserNo, ct)));
// kind picks the report and the column layout; format is passed through to ExportTableAsync, and
// an unknown kind answers 404.
app.MapGet("/api/accounting/reports/export", async (string kind, string format, long userNo, DateTime from, DateTime to, int? voucherType, long? accountNo, long? selectedUserNo, long? activityNo, IOracleSalesGateway gateway, TabularExportService export, CancellationToken ct) =>
{
    if (kind == "vouchers")
    {
        var rows = await gateway.GetVoucherReportAsync(userNo, from, to, voucherType, accountNo, selectedUserNo, activityNo, ct);
        // Dates are formatted with the invariant culture as yyyy/MM/dd so exported text does not
        // depend on the culture set at startup; type 1 shows as receipt, every other type as
        // payment.
        return await ExportTableAsync(format, "تقرير سندات القبض والصرف", ["رقم السند", "النوع", "التاريخ", "الحساب المدين", "الحساب الدائن", "المبلغ", "البيان", "المستخدم"], rows.Select(r => (IReadOnlyList<object?>)new object?[] { r.SerialNo, r.VoucherType == 1 ? "قبض" : "صرف", r.Date.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture), $"{r.DebitAccountNo} - {r.DebitAccountName}", $"{r.CreditAccountNo} - {r.CreditAccountName}", r.Amount, r.Note, r.UserName }).ToList(), "vouchers", export, ct);
    }
    if (kind == "tax-declaration")
    {
        var report = await gateway.GetTaxDeclarationAsync(userNo, from, to, activityNo, ct);
        // Each tax band becomes six rows (sales, returns, net sales, purchases, purchase returns,
        // net purchases), then one closing tax-due row is appended; two bands give 13 rows.
        var rows = report.Bands.SelectMany(r => new[]
        {
            new object?[]{ r.Band, "المبيعات", r.Sales, r.SalesTax, r.SalesDiscount },
            new object?[]{ r.Band, "المرتجعات", r.SalesReturns, r.SalesReturnTax, r.SalesReturnDiscount },
            new object?[]{ r.Band, "صافي المبيعات", r.NetSales, r.NetSalesTax, r.NetSalesDiscount },
            new object?[]{ r.Band, "المشتريات", r.Purchases, r.PurchaseTax, r.PurchaseDiscount },
            new object?[]{ r.Band, "مرتجع المشتريات", r.PurchaseReturns, r.PurchaseReturnTax, r.PurchaseReturnDiscount },
            new object?[]{ r.Band, "صافي المشتريات", r.NetPurchases, r.NetPurchaseTax, r.NetPurchaseDiscount }
        }).Append(new object?[] { "الضريبة المستحقة", "", null, report.TaxDue, null }).ToList();
        return await ExportTableAsync(format, "الإقرار الضريبي", ["الفئة", "الحركة", "قبل الضريبة", "الضريبة", "الخصم"], rows, "tax-declaration", export, ct);
    }
    if (kind == "unbalanced-journals")
    {
        var rows = await gateway.GetUnbalancedJournalsAsync(userNo, from, to, activityNo, ct);
        // One row per unbalanced entry, with debit, credit, their difference and the number of
        // lines.
        return await ExportTableAsync(format, "القيود غير الموزونة", ["رقم القيد", "رقم السنة", "التاريخ", "البيان", "المدين", "الدائن", "الفرق", "عدد السطور"], rows.Select(r => (IReadOnlyList<object?>)new object?[] { r.EntryNo, r.YearNo, r.Date.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture), r.Notes, r.Debit, r.Credit, r.Difference, r.Lines }).ToList(), "unbalanced-journals", export, ct);
    }
    if (kind == "agent-movement")
    {
        var rows = await gateway.GetAgentMovementAsync(userNo, from, to, selectedUserNo, activityNo, ct);
        // One row per agent, with sales, returns, receipts, payments and net movement in the
        // header order.
        return await ExportTableAsync(format, "تقرير حركة المناديب", ["المندوب", "نقدي", "آجل", "مرتجع نقدي", "مرتجع آجل", "سندات القبض", "سندات الصرف", "صافي الحركة", "الفواتير"], rows.Select(r => (IReadOnlyList<object?>)new object?[] { r.UserName, r.CashSales, r.CreditSales, r.CashReturns, r.CreditReturns, r.Receipts, r.Payments, r.NetMovement, r.Invoices }).ToList(), "agent-movement", export, ct);
    }
    if (kind == "agent-period")
    {
        var rows = await gateway.GetAgentClosingsPeriodAsync(userNo, from, to, selectedUserNo, ct);
        // Closings are listed with their cash, reservation, receipt and credit figures and the
        // cash total.
        return await ExportTableAsync(format, "إقفالات المندوب خلال الفترة", ["الرقم", "التاريخ", "مبيعات نقدية", "حجز كميات", "سندات القبض", "مبيعات آجلة", "إجمالي النقدية"], rows.Select(r => (IReadOnlyList<object?>)new object?[] { r.ClosingNo, r.Date.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture), r.CashSales, r.Reservations, r.Receipts, r.CreditSales, r.CashTotal }).ToList(), "agent-period", export, ct);
    }
    return Results.NotFound();
});

app.MapGet("/api/accounting/journal/search", async (long userNo, long? entryNo, long? yearNo, long? accountNo, DateTime? from, DateTime? to, string? query, IOracleSalesGateway gateway, CancellationToken ct) =>
    Results.Ok(await gateway.SearchJournalEntriesAsync(userNo, entryNo, yearNo, accountNo, from, to, query, ct)));
app.MapGet("/api/accounting/journal/setup", async (long userNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    Results.Ok(await gateway.GetJournalEntrySetupAsync(userNo, ct)));
app.MapGet("/api/accounting/journal/accounts", async (long userNo, string? query, IOracleSalesGateway gateway, CancellationToken ct) =>
    Results.Ok(await gateway.SearchJournalAccountsAsync(userNo, query, ct)));
// An entry the gateway cannot find for this user answers 404.
app.MapGet("/api/accounting/journal/{entryNo:long}", async (long entryNo, long userNo, IOracleSalesGateway gateway, CancellationToken ct) =>
{
    var result = await gateway.GetJournalEntryAsync(userNo, entryNo, ct);
    return result is null ? Results.NotFound() : Results.Ok(result);
});
// Returns the journal entry numbers linked to one invoice for the given user.
app.MapGet("/api/accounting/journal/invoice/{invoiceNo:long}/entries", async (long invoiceNo, long userNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    Results.Ok(await gateway.GetInvoiceJournalEntryNumbersAsync(userNo, invoiceNo, ct)));
app.MapPost("/api/accounting/journal", async (JournalEntrySaveRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
{
    // New journal entries follow the voucher pattern: check first, save, then consume one
    // operation keyed "journal:{RequestId}".
    await platform.EnsureCanCreateAsync(ct, "accounting.journals");
    var result = await gateway.SaveJournalEntryAsync(request, ct);
    await platform.ConsumeOperationAsync("JOURNAL_ENTRY", $"journal:{request.RequestId}", ct);
    return Results.Ok(result);
});
app.MapPut("/api/accounting/journal/{entryNo:long}", async (long entryNo, JournalEntrySaveRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
{
    await platform.EnsureCanCreateAsync(ct, "accounting.journals");
    // The entry number from the route replaces any EntryNo in the body, so the route decides which
    // entry is saved.
    var result = await gateway.SaveJournalEntryAsync(request with { EntryNo = entryNo }, ct);
    return Results.Ok(result);
});
app.MapDelete("/api/accounting/journal/{entryNo:long}", async (long entryNo, long userNo, long? serialNo, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
{
    // serialNo is optional and passed on as given, null when left out.
    await platform.EnsureCanCreateAsync(ct, "accounting.journals");
    await gateway.DeleteJournalEntryAsync(userNo, entryNo, serialNo, ct);
    return Results.NoContent();
});
app.MapGet("/api/accounting/journal/{entryNo:long}/pdf", async (long entryNo, long userNo, IOracleSalesGateway gateway, TabularExportService export, CancellationToken ct) =>
{
    var document = await gateway.GetJournalEntryAsync(userNo, entryNo, ct);
    if (document is null) return Results.NotFound();
    // Column headers match the order of values in each row built below.
    var headers = new[] { "م", "رقم الحساب", "اسم الحساب", "البيان", "مدين", "دائن", "مركز التكلفة" };
    var rows = document.Lines.Select(x => (IReadOnlyList<object?>)new object?[] { x.SerialNo, x.AccountNo, x.AccountName, x.Notes, x.Debit, x.Credit, x.ActivityNo }).ToList();
    // The title combines YearNo, the date in invariant yyyy/MM/dd and the entry notes; the PDF is
    // built in memory and returned as bytes.
    var bytes = await export.PdfAsync($"قيد يومية رقم {document.YearNo} - التاريخ {document.Date.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture)} - {document.Notes}", headers, rows, ct);
    return Results.File(bytes, "application/pdf", $"journal-{entryNo}.pdf");
});
// A missing parentNo becomes 0 before it is passed to the gateway.
app.MapGet("/api/accounting/account-tree", async (long userNo, string? query, long? parentNo, IOracleSalesGateway gateway, CancellationToken ct) =>
    Results.Ok(await gateway.GetAccountTreeAsync(userNo, query, parentNo ?? 0L, ct)));
app.MapPost("/api/accounting/account-tree", async (AccountTreeSaveRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
{
    // Account tree changes are checked against the journals module, not a separate one, and
    // consume no operation.
    await platform.EnsureCanCreateAsync(ct, "accounting.journals");
    var result = await gateway.SaveAccountTreeAsync(request, ct);
    return Results.Ok(result);
});
app.MapPut("/api/accounting/account-tree/{accountNo:long}", async (long accountNo, AccountTreeSaveRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
{
    await platform.EnsureCanCreateAsync(ct, "accounting.journals");
    // The account number from the route overrides the one in the body.
    var result = await gateway.SaveAccountTreeAsync(request with { AccountNo = accountNo }, ct);
    return Results.Ok(result);
});
app.MapDelete("/api/accounting/account-tree/{accountNo:long}", async (long accountNo, long userNo, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct) =>
{
    await platform.EnsureCanCreateAsync(ct, "accounting.journals");
    await gateway.DeleteAccountTreeAsync(userNo, accountNo, ct);
    return Results.NoContent();
});

// Further API groups are mapped through these extension methods, before the fallback.
app.DalviVexMapNotificationCenterApi();
app.DalviVexMapCustomerAppApi();

// The fallback has the lowest route priority, so only paths no endpoint or static file handled get
// index.html, served with the same no-store header rule.
app.MapFallbackToFile("index.html", staticOptions);

// Used only for the console line below; app.Run() is called without a URL, so the listening
// address comes from the host's own configuration.
var pathUrl = string.IsNullOrWhiteSpace(builder.Configuration["ASPNETCORE_URLS"]) ? "http://0.0.0.0:4173" : builder.Configuration["ASPNETCORE_URLS"]!;
Console.WriteLine($"تشغيل الخادم على: {pathUrl}");
// Blocks until the host stops, for example after the restart endpoint calls StopApplication.
app.Run();

internal partial class Program
{
}
