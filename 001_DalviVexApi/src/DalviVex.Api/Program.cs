/*
 * Hosts the HTTP API in one startup method that configures Kestrel and form limits, registers
 * per-request, single-instance and hosted services plus named HTTP clients, awaits the database
 * migration once, then builds the middleware chain and maps every route before blocking in
 * app.Run. Each request passes through the exception handler, CORS, default-file rewriting, an
 * origin guard for state-changing update routes and static files. A migrate-and-buffer step
 * handles first-run and recovery POSTs, then the SessionApiRoutes session and subscription
 * middleware runs before the mapped handlers. Many write routes hand their gateway call to an
 * Authorize* helper as a lambda so the call runs only through that helper, and background workers
 * are registered only when LocalPreview is false.
 */
using System.Collections.Concurrent;
using DalviVex.Api;
using DalviVex.Api.Contracts;
using DalviVex.Api.Data;
using DalviVex.Api.Services;
using DalviVex.Api.Zatca;
using Microsoft.AspNetCore.DataProtection;

internal partial class Program
{
    /// <summary>
    /// The order inside this method matters: every service must be registered before
    /// builder.Build(), the migration is awaited before any middleware or route exists, and all
    /// middleware and routes must be added before app.Run() starts listening. An exception from the
    /// awaited startup migration escapes async Main, so the process ends without ever accepting a
    /// request and no hosted service is started.
    /// </summary>
    private static async Task Main(string[] args)
    {
        // The builder reads configuration from the usual host sources plus the command-line args,
        // which is where the LocalPreview flag and the Zatca section checked further down come
        // from.
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.ConfigureKestrel(options =>
        {
            // Suppresses the Server response header, so replies do not name the web server.
            options.AddServerHeader = false;
            // 5 * 1024 * 1024 = 5,242,880 bytes is the default body cap for every request; a
            // larger body is refused by Kestrel unless a single endpoint raises its own limit
            // through the body-size feature.
            options.Limits.MaxRequestBodySize = 5 * 1024 * 1024;
            // 256 * 1024 = 262,144 bytes of unread request data are buffered per connection;
            // beyond that Kestrel stops reading from the socket until the application consumes
            // what it already has.
            options.Limits.MaxRequestBufferSize = 256 * 1024;
            // Caps open connections at 64 across the whole server; Kestrel does not accept more
            // until one closes.
            options.Limits.MaxConcurrentConnections = 64;
            // Upgraded connections such as WebSockets have their own ceiling of 16, on top of the
            // general connection cap.
            options.Limits.MaxConcurrentUpgradedConnections = 16;
            // A request body must keep arriving at 128 bytes per second or faster once the first
            // 30 seconds have passed; a slower client has its connection cut, so a trickling
            // upload cannot hold a slot indefinitely.
            options.Limits.MinRequestBodyDataRate =
                new Microsoft.AspNetCore.Server.Kestrel.Core.MinDataRate(bytesPerSecond: 128, gracePeriod: TimeSpan.FromSeconds(30));
            // The same 128 bytes-per-second rule applies to clients reading responses, after a
            // 30-second grace period, which matters for large PDF and export downloads.
            options.Limits.MinResponseDataRate =
                new Microsoft.AspNetCore.Server.Kestrel.Core.MinDataRate(bytesPerSecond: 128, gracePeriod: TimeSpan.FromSeconds(30));
            // The full header block of a request must arrive within 15 seconds of the connection
            // starting to send it.
            options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(15);
            // An idle keep-alive connection is closed after 30 seconds with no new request.
            options.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(30);
        });
        // These limits apply whenever a handler reads a form, including the ReadFormAsync calls in
        // the restore routes and the upload helper used by image and import routes.
        builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(options =>
        {
            // Each multipart section body is bounded by the shared constant from
            // SystemUpdateRouteSecurity; a form read is also bounded by Kestrel's 5 MiB request
            // limit above, so the lower of the two is the real ceiling.
            options.MultipartBodyLengthLimit = SystemUpdateRouteSecurity.MaximumMultipartBodyBytes;
            // At most 16 form entries are accepted in one form; a seventeenth makes the form read
            // fail.
            options.ValueCountLimit = 16;
            // 16 * 1024 = 16,384 bytes is the longest accepted single form value, for example the
            // userNo, requestCode or unlockCode fields of a restore form.
            options.ValueLengthLimit = 16 * 1024;
            // Each multipart section may carry at most 24 headers whose combined length is at most
            // 8 * 1024 = 8,192 bytes.
            options.MultipartHeadersCountLimit = 24;
            options.MultipartHeadersLengthLimit = 8 * 1024;
        });
        // Removes the default logging providers and adds only the console one, so log output goes
        // nowhere else.
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole();
        builder.Services.Configure<HostOptions>(options =>
        {
            // Hosted services share a 10-second budget to stop when the host shuts down; work
            // still running after that is abandoned.
            options.ShutdownTimeout = TimeSpan.FromSeconds(10);
        });
        // Registered per request, so every service resolved in the same request that depends on
        // IOracleSalesGateway shares one gateway instance, and a new one is created for the next
        // request.
        builder.Services.AddScoped<IOracleSalesGateway, OracleSalesGateway>();
        // The session store is a single instance for the process, so sessions it holds live in
        // memory and are shared by all requests.
        builder.Services.AddSingleton<AccountSessionStore>();
        builder.Services.AddSingleton<AccountSecurityHttp>();
        builder.Services.AddScoped<AccountRecoveryService>();
        builder.Services.AddScoped<HeldSalesService>();
        builder.Services.AddScoped<RestaurantKitchenSettingsService>();
        builder.Services.AddScoped<PharmacyService>();
        // This worker is registered regardless of LocalPreview, unlike the backup, cleanup,
        // transfer and submission workers below.
        builder.Services.AddHostedService<HeldSalesExpiryWorker>();
        builder.Services.AddSingleton<PdfA3InvoiceService>();
        builder.Services.AddSingleton<InvoicePdfService>();
        // QuotePdfService is per request while the other PDF services here are single instances
        // for the process.
        builder.Services.AddScoped<QuotePdfService>();
        builder.Services.AddSingleton<BarcodeLabelPdfService>();
        builder.Services.AddSingleton<DeviceServiceLabelService>();
        builder.Services.AddSingleton<ReservationPdfService>();
        builder.Services.AddSingleton<ReceiptPdfService>();
        builder.Services.AddSingleton<TabularExportService>();
        builder.Services.AddSingleton<CashMovementPdfService>();
        builder.Services.AddSingleton<AgentClosingPdfService>();
        builder.Services.AddScoped<DashboardService>();
        builder.Services.AddScoped<JewelrySaleOptionsService>();
        builder.Services.AddScoped<JewelryInvoiceLayoutService>();
        builder.Services.AddScoped<DocumentNavigationService>();
        builder.Services.AddScoped<ControlCenterService>();
        builder.Services.AddScoped<WhatsAppCampaignService>();
        builder.Services.AddScoped<AccountStatementWhatsAppService>();
        // One wake signal instance is shared by everything that resolves it, which lets request
        // handlers and the WhatsApp workers signal each other through it.
        builder.Services.AddSingleton<WhatsAppWakeSignal>();
        // The schema bootstrap runs at host start; hosted services start in registration order
        // after builder.Build(), and only once the startup migration in this method has completed.
        builder.Services.AddHostedService<WhatsAppSchemaBootstrap>();
        builder.Services.AddSingleton<WhatsAppOperationNotifier>();
        builder.Services.AddHostedService<WhatsAppOperationWorker>();
        // Named client; code that asks IHttpClientFactory for "WhatsAppGateway" gets a client
        // whose requests time out after 12 seconds. The name strings must match exactly between
        // registration and use.
        builder.Services.AddHttpClient("WhatsAppGateway", client => client.Timeout = TimeSpan.FromSeconds(12));
        // GetValue<bool> returns false when the LocalPreview key is absent, so the dispatcher and
        // the other guarded workers run by default and are left out only when the setting is
        // explicitly true.
        if (!builder.Configuration.GetValue<bool>("LocalPreview"))
        {
            builder.Services.AddHostedService<WhatsAppDispatcher>();
        }
        // Binds the "Zatca" configuration section to ZatcaOptions, so services receiving
        // IOptions<ZatcaOptions> see those settings.
        builder.Services.Configure<ZatcaOptions>(
            builder.Configuration.GetSection("Zatca"));
        builder.Services.AddSingleton<ZatcaRepository>();
        builder.Services.AddSingleton<ZatcaDocumentBuilder>();
        builder.Services.AddScoped<ZatcaAdministrationService>();
        builder.Services.AddSingleton<ZatcaSupportAccessService>();
        builder.Services.AddScoped<ZatcaOnboardingService>();
        builder.Services.AddScoped<ZatcaComplianceTestService>();
        builder.Services.AddScoped<ZatcaConnectionLifecycleService>();
        builder.Services.AddScoped<ZatcaProductionSubmissionService>();
        // The vault and repository are single instances, so any cached state they keep is shared
        // across requests and workers.
        builder.Services.AddSingleton<ZatcaDatabaseVault>();
        builder.Services.AddSingleton<DatabaseBackupService>();
        builder.Services.AddSingleton<GoogleDriveBackupService>();
        builder.Services.AddHttpClient("GoogleDriveBackup", client =>
        {
            // Drive calls through this named client fail after 30 seconds.
            client.Timeout = TimeSpan.FromSeconds(30);
        });
        // Durable Google token protection must survive hosted-worker and host
        // restarts. Unlike antiforgery keys, losing these keys would force the
        // administrator to reconnect Drive and is not an acceptable recovery path.
        var dataProtection = builder.Services.AddDataProtection()
            .SetApplicationName("PRITEZO-ERP-GoogleDrive-Backup")
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(AppContext.BaseDirectory, "App_Data", "BackupKeys")));
        // The data-protection keys configured above are stored as files under App_Data/BackupKeys
        // beside the application binaries, and the application name isolates them so only a host
        // using the same name can unprotect the stored tokens. On Windows the key files are
        // additionally encrypted with DPAPI before being written; on other systems only the file
        // location is configured.
        if (OperatingSystem.IsWindows())
        {
            dataProtection.ProtectKeysWithDpapi();
        }
        // The cleanup service itself is always registered because the on-demand cleanup route
        // further down uses it; only the automatic worker is withheld in LocalPreview.
        builder.Services.AddSingleton<ReportStorageCleanupService>();
        // Keep the background backup and cleanup workers out of LocalPreview.
        // Administrators can still use on-demand registered endpoints there.
        if (!builder.Configuration.GetValue<bool>("LocalPreview"))
        {
            builder.Services.AddHostedService<AutomaticReportStorageCleanupWorker>();
        }
        if (!builder.Configuration.GetValue<bool>("LocalPreview"))
        {
            builder.Services.AddHostedService<AutomaticDatabaseBackupWorker>();
        }
        if (!builder.Configuration.GetValue<bool>("LocalPreview"))
        {
            builder.Services.AddHostedService<GoogleDriveBackupWorker>();
        }
        // Typed client: IPlatformPaymentClient is resolved as PlatformPaymentClient with an
        // HttpClient created by the factory, using the default handler.
        builder.Services.AddHttpClient<IPlatformPaymentClient, PlatformPaymentClient>();
        // The typed client for PlatformIntegrationService uses a custom handler: at most 4
        // simultaneous connections to one server (a fifth request waits for a free connection),
        // connections recycled after 10 minutes so DNS changes are picked up, and 3xx responses
        // returned to the caller instead of followed.
        builder.Services.AddHttpClient<PlatformIntegrationService>()
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                MaxConnectionsPerServer = 4,
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                AllowAutoRedirect = false
            });
        // Named client for update discovery: 15-second timeout and a fixed updater User-Agent on
        // every request.
        builder.Services.AddHttpClient("SystemUpdates", client =>
            {
                client.Timeout = TimeSpan.FromSeconds(15);
                // ParseAdd throws at client creation if the User-Agent text is not a valid header
                // value, so a change to this string must keep product/version form.
                client.DefaultRequestHeaders.UserAgent.ParseAdd("PRITEZO-ERP-Updater/1.0");
            })
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = System.Net.DecompressionMethods.None,
                Proxy = null,
                UseProxy = false,
                CookieContainer = new System.Net.CookieContainer(),
                UseCookies = false
            });
        // Discovery and installation services are single instances sharing the two update clients
        // registered around them.
        builder.Services.AddSingleton<SystemUpdateDiscoveryService>();
        // Artifact downloads get a 20-minute timeout, against 15 seconds for discovery, because
        // whole packages travel over this client. Like the discovery handler, it does not follow
        // redirects, does not decompress, ignores system proxy settings, and has UseCookies false,
        // so the assigned cookie container is never used.
        builder.Services.AddHttpClient("SystemUpdateDownload", client =>
                client.Timeout = TimeSpan.FromMinutes(20))
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = System.Net.DecompressionMethods.None,
                Proxy = null,
                UseProxy = false,
                CookieContainer = new System.Net.CookieContainer(),
                UseCookies = false
            });
        builder.Services.AddSingleton<SystemUpdateInstallerService>();
        // Single instance, so the object migrated at startup is the same one the first-run and
        // recovery middleware below resolves per request.
        builder.Services.AddSingleton<DatabaseMigrationService>();
        builder.Services.AddSingleton<CatalogTransferDatabase>();
        builder.Services.AddSingleton<ItemCleanupDatabase>();
        // The catalog transfer and item cleanup databases stay registered in LocalPreview; only
        // the workers that drive them in the background are left out.
        if (!builder.Configuration.GetValue<bool>("LocalPreview"))
        {
            builder.Services.AddHostedService<CatalogTransferWorker>();
        }
        if (!builder.Configuration.GetValue<bool>("LocalPreview"))
        {
            builder.Services.AddHostedService<ItemCleanupWorker>();
        }
        // The queue wake signal is deliberately independent from worker deployment
        // details; the local preview mode keeps document generation read-only.
        builder.Services.AddSingleton<ZatcaWakeSignal>();
        // Named client for ZATCA calls with a 20-second timeout.
        builder.Services.AddHttpClient("ZATCA", client => client.Timeout = TimeSpan.FromSeconds(20));
        if (!builder.Configuration.GetValue<bool>("LocalPreview"))
        {
            builder.Services.AddHostedService<ZatcaWorker>();
        }
        // These bootstraps are hosted services registered regardless of LocalPreview, so they run
        // at every start, in the order listed, after the awaited migration.
        builder.Services.AddHostedService<ZatcaNavigationBootstrap>();
        builder.Services.AddHostedService<DatabaseBackupNavigationBootstrap>();
        builder.Services.AddHostedService<OptionalSalesScreensBootstrap>();
        builder.Services.AddHostedService<SalonNavigationBootstrap>();
        builder.Services.AddHostedService<AutoPartsNavigationBootstrap>();
        builder.Services.AddHostedService<PharmacyNavigationBootstrap>();
        builder.Services.AddHostedService<WhatsAppCampaignBootstrap>();
        builder.Services.AddHostedService<ControlNavigationBootstrap>();
        builder.Services.AddHostedService<PurchaseCostBootstrap>();
        // Registers the problem-details service that framework error responses use when producing
        // problem bodies.
        builder.Services.AddProblemDetails();
        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            // JSON nested deeper than 64 levels fails to read or write with these serializer
            // options, which minimal API binding and result writing use.
            options.SerializerOptions.MaxDepth = 64;
            // With IgnoreCycles, an object reference that would re-enter a cycle is written as
            // null instead of making serialization throw.
            options.SerializerOptions.ReferenceHandler =
                System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles;
        });

        // A named CORS policy that admits three local origins on ports 5080 and 7056 with any
        // header and method. AllowCredentials cannot be combined with a wildcard origin, which is
        // why the origins are listed one by one.
        builder.Services.AddCors(options =>
        {
            options.AddPolicy("Flutter", policy => policy
                .WithOrigins("http://localhost:5080", "http://127.0.0.1:5080", "http://localhost:7056")
                .AllowAnyHeader()
                .AllowAnyMethod()
                .AllowCredentials());
        });

        // After Build the service collection is frozen; everything below configures the pipeline
        // and routes of the built application.
        var app = builder.Build();
        // The ERP application owns the database lifecycle. During process startup,
        // ensure the live additive column exists before any request can query it;
        // no manual SQL is required for an application upgrade.
        await app.Services.GetRequiredService<DatabaseMigrationService>().MigrateAsync();
        var documentSaveLocks = new ConcurrentDictionary<string, SemaphoreSlim>();
        // One EndpointHandlers instance is created for the process lifetime and its methods are
        // bound directly as route delegates, so any state it keeps is shared by all concurrent
        // requests to those routes.
        var handlers = new EndpointHandlers();

        // Registered first so it wraps every later middleware and endpoint. When an unhandled
        // exception occurs before the response has started, this branch replaces the response with
        // status 500 and a fixed two-field body, so no exception text reaches the client.
        app.UseExceptionHandler(error => error.Run(async context =>
        {
            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            context.Response.ContentType = "application/problem+json";
            await context.Response.WriteAsJsonAsync(new
            {
                Message = "خطأ في النظام",
                Detail = "تعذر إكمال الطلب. حاول مرة أخرى أو اطلب من الدعم مراجعة السجل."
            });
        }));

        // CORS sits ahead of default files, static files and endpoints; the only policy registered
        // above is the named one.
        app.UseCors();
        // UseDefaultFiles rewrites a request for a directory such as "/" to its default document,
        // so it must come before UseStaticFiles, which then serves the rewritten path; reversed,
        // "/" would not serve index.html.
        app.UseDefaultFiles();
        // This guard runs before static files and before every endpoint mapped below. The decision
        // rests entirely on SystemUpdateRouteSecurity: IsStateChanging picks the routes from
        // method and path, and IsSameOriginBrowserRequest judges them from the Authorization,
        // Origin and Referer headers against the request's own host and scheme.
        app.Use(async (context, next) =>
        {
            // Ordinary browser routes are intentionally static. The System Updates
            // artifact API is a signed power-action surface: a foreign Origin/Referer
            // cannot submit it even when the same operator is logged into the UI.
            if (SystemUpdateRouteSecurity.IsStateChanging(
                    context.Request.Method, context.Request.Path)
                && !SystemUpdateRouteSecurity.IsSameOriginBrowserRequest(
                    context.Request.Method,
                    context.Request.Path,
                    context.Request.Headers.Authorization.FirstOrDefault(),
                    context.Request.Headers.Origin.FirstOrDefault(),
                    context.Request.Headers.Referer.FirstOrDefault(),
                    context.Request.Host.Value,
                    context.Request.Scheme,
                    context.Request.IsHttps))
            {
                // The refusal is marked no-store so neither browser nor intermediary keeps it, and
                // nosniff stops the browser from reinterpreting the JSON body.
                context.Response.Headers.CacheControl = "no-store, no-cache, max-age=0";
                context.Response.Headers["X-Content-Type-Options"] = "nosniff";
                // 403 with the shared problem object; returning without calling next() means
                // neither static files nor the targeted endpoint runs.
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsJsonAsync(SystemUpdateRouteSecurity.InvalidBrowserOriginProblem);
                return;
            }
            // Requests that are not state-changing under the helper's rules, or that pass its
            // same-origin check, continue unchanged.
            await next();
        });
        // Files under the web root are served here; a matching file ends the request before the
        // endpoint stage.
        app.UseStaticFiles();

        // These routes are mapped before the session middleware is added, but a built
        // WebApplication runs endpoints at the end of the pipeline, so requests to them still pass
        // through every app.Use step in this method; whether those steps let them through is
        // decided inside those steps.
        app.MapPost("/api/auth/recovery/request", SessionApiRoutes.RecoveryRequest);
        app.MapPost("/api/auth/recovery/status", SessionApiRoutes.RecoveryStatus);
        app.MapPost("/api/auth/recovery/reset", SessionApiRoutes.RecoveryReset);
        // First-run is deliberately scoped to the earliest activation window and is
        // unavailable after an administrator exists or after the operator defers it.
        app.MapGet("/api/auth/first-run/status", SessionApiRoutes.FirstRunStatus);
        // Both setup and skip are POST-only; the middleware just below gives them, and the
        // recovery request, a fresh migration before the handler runs.
        app.MapPost("/api/auth/first-run/setup", SessionApiRoutes.ConfigureFirstRun);
        app.MapPost("/api/auth/first-run/skip", SessionApiRoutes.SkipFirstRun);
        // Applies only to three POST paths. Path matching ignores case, so POST
        // /API/AUTH/FIRST-RUN/SETUP is covered too; a GET to the same path, or POST
        // /api/auth/recovery/status, goes straight to next() without migration or buffering.
        app.Use(async (context, next) =>
        {
            // Browser password fields cannot be reliably masked from a font cipher.
            // A one-time POST keeps these provisioning commands out of operator saved-link
            // URLs/history while polling the public status endpoint without secrets.
            bool passwordSetup = context.Request.Method == HttpMethods.Post &&
                (context.Request.Path.Equals("/api/auth/first-run/setup", StringComparison.OrdinalIgnoreCase) ||
                 context.Request.Path.Equals("/api/auth/first-run/skip", StringComparison.OrdinalIgnoreCase));
            // These are implicit-consent registrations, not credential proofs. Pair
            // them with the verifier's request-and-source throttle so an unauthenticated
            // replay cannot amplify database/notification fan-out.
            bool recoveryRegistration = context.Request.Method == HttpMethods.Post &&
                context.Request.Path.Equals("/api/auth/recovery/request", StringComparison.OrdinalIgnoreCase);
            // Every other request leaves this middleware here with no database work and no
            // response buffering.
            if (!(passwordSetup || recoveryRegistration))
            {
                await next();
                return;
            }

            // The migration runs inside DatabaseOperationGate.RunInDatabaseBootstrapAsync with the
            // request's abort token, so a client disconnect reaches the gated operation instead of
            // leaving it to run on.
            try
            {
                // Resolved from the request's services; because it is registered as a single
                // instance, this is the same object that migrated at startup.
                var migrations = context.RequestServices.GetRequiredService<DatabaseMigrationService>();
                // Background schema repair shares enterprise command gates with
                // first-run reads. Keep bootstrapping admission command-scoped so a
                // recovery of a failed sequence cannot time out the login status path.
                await DatabaseOperationGate.RunInDatabaseBootstrapAsync(
                    context.RequestAborted,
                    async operationCancellation =>
                    {
                        // MigrateAsync receives the token the gate hands to the callback rather
                        // than RequestAborted itself.
                        await migrations.MigrateAsync(operationCancellation);
                    });
            }
            catch
            {
                // The bare catch turns any failure in the gated migration, cancellation included,
                // into a 503 marked no-store. Returning without next() guarantees the setup, skip
                // or recovery handler never runs while the schema step is failing.
                context.Response.Headers.CacheControl = "no-store, no-cache, max-age=0";
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsJsonAsync(new
                {
                    Message = "خدمة الاستعادة غير جاهزة",
                    Detail = "تعذر تجهيز مكان آمن لإرسال طلب التأكيد حالياً؛ لم يتم تنفيذ أي تغيير."
                });
                return;
            }

            // The handler's response is collected in a memory stream that starts at 4,096 bytes of
            // capacity and grows as needed; nothing is sent to the client until the handler has
            // returned.
            var buffer = new MemoryStream(4096);
            // The real response stream is kept so the buffered bytes can be written to it
            // afterwards.
            var originalBody = context.Response.Body;
            context.Response.Body = buffer;
            await next();
            // The buffer is rewound to position 0 before copying; without this, CopyToAsync would
            // start at the end of what was written and send nothing.
            buffer.Position = 0;
            await buffer.CopyToAsync(originalBody);
        });
        // Both session middlewares run in this order for every request that reaches this point, so
        // the subscription step only sees requests the authentication step passes on.
        app.Use(SessionApiRoutes.AuthenticatedHttp);
        app.Use(SessionApiRoutes.EnforceSubscriptionActivity);
        // Session, activity, migration-status, logout and download-ticket routes are all mapped
        // after the session middleware, though, as with every route here, pipeline position is set
        // by the app.Use order, not by where MapX is called.
        app.MapGet("/api/auth/session", SessionApiRoutes.CurrentSession);
        app.MapPost("/api/auth/session/activity", SessionApiRoutes.RenewSession);
        app.MapGet("/api/system/database-migrations/status", SessionApiRoutes.MigrationStatus);
        app.MapPost("/api/auth/logout", SessionApiRoutes.Logout);
        app.MapPost("/api/auth/download-ticket", SessionApiRoutes.CreateDownloadTicket);

        // Held sales are addressed by GUID; the {id:guid} constraint means a non-GUID id matches
        // no route and gives 404 rather than a binding error.
        app.MapGet("/api/sales/held", HeldOperationalSaleRoutes.ListHelds);
        app.MapPut("/api/sales/held/{id:guid}", HeldOperationalSaleRoutes.SaveHeld);
        app.MapDelete("/api/sales/held/{id:guid}", HeldOperationalSaleRoutes.DeleteHeld);

        // Table routes combine an integer table number with the GUID of the held order on it; both
        // constraints must match for the handler to run.
        app.MapGet("/api/restaurant/tables", HeldOperationalSaleRoutes.ListTables);
        app.MapPost("/api/restaurant/tables/{tableNo:int}", HeldOperationalSaleRoutes.OpenTable);
        // Closing an empty table needs both the table number and the held order id in the path.
        app.MapDelete("/api/restaurant/tables/{tableNo:int}/{id:guid}", HeldOperationalSaleRoutes.CloseEmptyTable);
        // An occupied table may be edited by its cashier or, with the finite
        // display-management grant, by the branch kitchen/display terminal.
        app.MapPut("/api/restaurant/tables/{tableNo:int}/{id:guid}", HeldOperationalSaleRoutes.SaveTable);
        app.MapPost("/api/restaurant/tables/{tableNo:int}/{id:guid}/cancel", HeldOperationalSaleRoutes.CancelTableOrder);
        // Kitchen settings use two handler methods, Get and Save, on the same route path with
        // different verbs.
        app.MapGet("/api/restaurant/kitchen-settings", HeldOperationalSaleRoutes.Get);
        app.MapPut("/api/restaurant/kitchen-settings", HeldOperationalSaleRoutes.Save);

        // Health is mapped like any other route and passes through all the middleware added above.
        app.MapGet("/health", SystemUpdateRoutes.Health);

        // Platform status, activation and subscription routes are all served by SystemUpdateRoutes
        // handlers.
        app.MapGet("/api/platform/status", SystemUpdateRoutes.Status);
        // Manager-only patch service. The endpoint deliberately calls the restart
        // dispatcher only after the user explicitly requests an installation.
        app.MapGet("/api/system/updates/status", SystemUpdateRoutes.Discover);
        app.MapGet("/api/system/updates/install-status", SystemUpdateRoutes.Current);
        // Install is a POST under /api/system/updates, the kind of route the origin guard above
        // inspects; whether it applies is decided by SystemUpdateRouteSecurity.IsStateChanging.
        app.MapPost("/api/system/updates/install", SystemUpdateRoutes.Install);
        app.MapPost("/api/platform/activate", SystemUpdateRoutes.Activate);
        app.MapPost("/api/platform/activation-request", SystemUpdateRoutes.RequestActivation);
        app.MapPost("/api/platform/refresh", SystemUpdateRoutes.Refresh);
        app.MapGet("/api/platform/subscription", SystemUpdateRoutes.SubscriptionContext);
        app.MapGet("/api/platform/subscription/packages", SystemUpdateRoutes.Packages);
        app.MapGet("/api/platform/subscription/add-ons", SystemUpdateRoutes.AddOns);
        app.MapGet("/api/platform/subscription/requests", SystemUpdateRoutes.SubscriptionRequests);
        app.MapPost("/api/platform/subscription/requests", SystemUpdateRoutes.CreateSubscriptionRequest);
        app.MapPost("/api/platform/support/tickets", SystemUpdateRoutes.CreateSupportTicket);
        app.MapGet("/api/platform/support/conversations", SystemUpdateRoutes.SupportConversations);
        // Conversation message routes accept only a long id; a non-numeric segment matches no
        // route.
        app.MapGet("/api/platform/support/conversations/{id:long}/messages", SystemUpdateRoutes.SupportMessages);
        app.MapPost("/api/platform/support/conversations/{id:long}/messages", SystemUpdateRoutes.SendSupportMessage);
        // The print agent's package: 003_LocalPrintAgent's published output, zipped by the API's build into Downloads beside the API.
        app.MapGet("/api/local-print-agent/download", SystemUpdateRoutes.PrintAgentDownload);

        // WhatsApp campaign routes are served by LoginRoutes handlers.
        app.MapGet("/api/whatsapp-campaign/recipients", LoginRoutes.WhatsAppPreview);
        app.MapGet("/api/whatsapp-campaign/setup", LoginRoutes.WhatsAppSetup);
        // Antiforgery validation is switched off for this upload only, so a multipart form post
        // reaches the handler without an antiforgery token.
        app.MapPost("/api/whatsapp-campaign/attachment", LoginRoutes.UploadWhatsAppAttachment).DisableAntiforgery();
        app.MapPost("/api/whatsapp-campaign/send", LoginRoutes.SendWhatsAppCampaign);

        // Login is mapped after the session middleware like the rest; whether it is exempt there
        // is decided inside that middleware.
        app.MapPost("/api/auth/login", LoginRoutes.Login);
        app.MapGet("/api/catalog", LoginRoutes.Catalog);
        app.MapGet("/api/pharmacy/items", LoginRoutes.PharmacyItems);
        app.MapPost("/api/pharmacy/items", LoginRoutes.PharmacySaveItem);
        // Dispensing lookup is intentionally not an item-administration action:
        // a cashier may scan a medication barcode without becoming able to edit
        // regulatory master data. The handler still exposes only sale fields.
        app.MapGet("/api/pharmacy/resolve", LoginRoutes.PharmacyResolve);
        // Package receipt and the RSD outbox and settings routes all go to LoginRoutes handlers.
        app.MapGet("/api/pharmacy/packages", LoginRoutes.PharmacyPackages);
        app.MapPost("/api/pharmacy/packages/receive", LoginRoutes.PharmacyReceive);
        app.MapGet("/api/pharmacy/rsd/outbox", LoginRoutes.PharmacyOutbox);
        app.MapGet("/api/pharmacy/rsd/settings", LoginRoutes.PharmacySettings);
        app.MapPost("/api/pharmacy/rsd/settings", LoginRoutes.PharmacySaveSettings);
        app.MapGet("/api/sales/network-methods", LoginRoutes.NetworkPaymentMethods);
        // Navigation is built with ContinueWith: when AuthorizeEndpointAsync allows access, the
        // menu rows are fetched and wrapped in Results.Ok; otherwise the authorization's Failure
        // result is returned and the gateway is never called. Unwrap flattens the nested
        // Task<Task<IResult>> into the single task the route returns. The check uses the endpoint
        // code "POST /api/erp/navigation/access" although this route is a GET.
        app.MapGet("/api/navigation", (long userNo, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            platform.AuthorizeEndpointAsync(userNo, false, "AccessMenu", utilityAction: true, endpointCode: "POST /api/erp/navigation/access", ct)
                .ContinueWith(access => access.Result.IsAllowed ? svc.GetNavigationAsync(userNo, ct).ContinueWith(rows => Results.Ok(rows.Result)) : Task.FromResult<IResult>(access.Result.Failure!), ct)
                .Unwrap());

        // activeOnly == true passes true only when the query says true; an omitted or false value
        // passes false.
        app.MapGet("/api/salon/technicians", (long userNo, bool? activeOnly, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetSalonTechniciansAsync(userNo, activeOnly == true, ct));
        // Technician save and delete go through AuthorizeSalon with true, task status updates with
        // false; the gateway call is passed as a lambda, so it runs only when the helper invokes
        // it.
        app.MapPost("/api/salon/technicians", (SalonTechnicianSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeSalon(platform, request.UserNo, true, ct, () => svc.SaveSalonTechnicianAsync(request, ct)));
        app.MapDelete("/api/salon/technicians/{id:long}", (long id, long userNo, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeSalon(platform, userNo, true, ct, () => svc.DeleteSalonTechnicianAsync(userNo, id, ct)));
        // Task listing takes every filter as optional; nulls are passed to the gateway unchanged.
        app.MapGet("/api/salon/tasks", (long userNo, long? technicianNo, string? status, DateTime? fromDate, DateTime? toDate, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetSalonTasksAsync(userNo, technicianNo, status, fromDate, toDate, ct));
        app.MapPost("/api/salon/tasks/{id:long}/status", (long id, SalonTaskStatusRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeSalon(platform, request.UserNo, false, ct, () =>
                svc.UpdateSalonTaskStatusAsync(request.UserNo, id, request.Status, ct)));
        app.MapGet("/api/salon/reports/technicians", (long userNo, DateTime fromDate, DateTime toDate, long? technicianNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetSalonTechnicianReportAsync(userNo, fromDate, toDate, technicianNo, ct));
        // The {format} part is the suffix after "export.", so /export.xlsx binds "xlsx" and
        // /export.pdf binds "pdf"; it is handed to TabularExportService as given.
        app.MapGet("/api/salon/reports/technicians/export.{format}", async (string format, long userNo, DateTime fromDate, DateTime toDate, long? technicianNo, IOracleSalesGateway svc, TabularExportService export, CancellationToken ct) =>
            await export.SalonTechnicianParticipationAsync(userNo, fromDate, toDate, technicianNo, format, ct));
        // The per-technician ticket PDF is produced by TabularExportService from the sale and
        // technician numbers in the path.
        app.MapGet("/api/salon/sales/{saleNo:long}/technicians/{technicianNo:long}/ticket.pdf", async (long saleNo, long technicianNo, long userNo, IOracleSalesGateway svc, TabularExportService export, CancellationToken ct) =>
            await export.SalonSaleTicketAsync(userNo, saleNo, technicianNo, ct));

        // The dashboard takes a required date range and optional user and activity filters; a
        // missing fromDate or toDate fails binding with 400 before the service runs.
        app.MapGet("/api/dashboard", (long userNo, DateTime fromDate, DateTime toDate, long? selectedUserNo, long? activityNo, DashboardService svc, CancellationToken ct) =>
            svc.LoadAsync(userNo, fromDate, toDate, selectedUserNo, activityNo, ct));

        // Document navigation moves from referenceNo in the given direction within the given kind;
        // referenceNo may be omitted.
        app.MapGet("/api/documents/navigation", (long userNo, string kind, long? referenceNo, string direction, DocumentNavigationService svc, CancellationToken ct) =>
            svc.GetAsync(userNo, kind, referenceNo, direction, ct));

        // Saving the monthly target is gated on the body's ActorUserNo; SaveTargetAsync runs only
        // inside AuthorizeDashboardTargetAsync.
        app.MapPost("/api/dashboard/monthly-target", (
            MonthlyTargetRequest request,
            DashboardService svc,
            PlatformIntegrationService platform,
            CancellationToken ct) =>
            AuthorizeDashboardTargetAsync(
                platform,
                request.ActorUserNo,
                ct,
                () => svc.SaveTargetAsync(request, ct)));

        // Any single segment after /api/control binds as formName, except literal routes
        // registered for the same shape.
        app.MapGet("/api/control/{formName}", (string formName, long userNo, DateTime fromDate, DateTime toDate, long? warehouseNo, long? selectedUserNo, long? regionNo, string? query, ControlCenterService svc, CancellationToken ct) =>
            svc.LoadAsync(formName, userNo, fromDate, toDate, warehouseNo, selectedUserNo, regionNo, query, ct));
        // The literal segment "setup" outranks the {formName} parameter in routing precedence, so
        // GET /api/control/setup reaches SetupAsync even though the parameter route is registered
        // first.
        app.MapGet("/api/control/setup", (long userNo, ControlCenterService svc, CancellationToken ct) => svc.SetupAsync(userNo, ct));
        // Export reloads the control form through ControlCenterService with the same filters; note
        // the service receives selectedUserNo and regionNo before warehouseNo.
        app.MapGet("/api/control/{formName}/export.{format}", async (string formName, string format, long userNo, DateTime fromDate, DateTime toDate, long? warehouseNo, long? selectedUserNo, long? regionNo, string? query, ControlCenterService control, TabularExportService export, CancellationToken ct) =>
            await export.ControlAsync(formName, userNo, fromDate, toDate, selectedUserNo, regionNo, warehouseNo, query, format, control, ct));

        // Party setup and search are plain reads with no authorization wrapper in this method.
        app.MapGet("/api/erp/parties/setup", (long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetPartySetupAsync(userNo, ct));
        app.MapGet("/api/erp/parties", (long userNo, int kind, string? query, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SearchPartiesAsync(userNo, kind, query, ct));
        // The form code is chosen from the party type: PartyType 1 checks "Suppliers", any other
        // value, for example 0 or 2, checks "Customers". Save passes true to AuthorizeErp, delete
        // passes false.
        app.MapPost("/api/erp/parties", (HttpContext context, PartySaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, request.PartyType == 1 ? "Suppliers" : "Customers", true, ct, () => svc.SavePartyAsync(request, ct)));
        // Delete takes the kind from the query and maps it the same way: kind=1 checks
        // "Suppliers", anything else "Customers".
        app.MapDelete("/api/erp/parties/{partyNo:long}", (HttpContext context, long partyNo, long userNo, int kind, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, userNo, kind == 1 ? "Suppliers" : "Customers",
                false, ct, () => svc.DeletePartyAsync(userNo, partyNo, kind, ct)));
        app.MapGet("/api/erp/party-balances/setup", (long userNo, int kind, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetPartyBalanceSetupAsync(userNo, kind, ct));
        // Balances accept an optional text query plus representative and region filters.
        app.MapGet("/api/erp/party-balances", (long userNo, int kind, string? query,
            long? representativeNo, long? regionNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetPartyBalancesAsync(userNo, kind, query, representativeNo, regionNo, ct));
        // From here many routes bind directly to methods of the shared EndpointHandlers instance,
        // which do their own parameter binding.
        app.MapGet("/api/erp/party-balances/export.{format}", handlers.ExportPartyBalancesAsync);

        // Simple master data is addressed by formName; delete also needs a long number in the
        // path.
        app.MapGet("/api/erp/master/{formName}", handlers.ListSimpleMasterAsync);
        app.MapPost("/api/erp/master/{formName}", handlers.SaveSimpleMasterAsync);
        app.MapDelete("/api/erp/master/{formName}/{no:long}", handlers.DeleteSimpleMasterAsync);
        app.MapGet("/api/erp/system/company", handlers.GetCompanySettingsAsync);
        app.MapPost("/api/erp/system/company", handlers.SaveCompanySettingsAsync);
        app.MapGet("/api/erp/system/vat-operations", handlers.GetVatOperationsAsync);
        app.MapPost("/api/erp/system/vat-operations", handlers.SaveVatOperationsAsync);
        app.MapGet("/api/erp/system/vat-settings", handlers.GetVatSettingsAsync);
        app.MapPost("/api/erp/system/vat-settings", handlers.SaveVatSettingsAsync);
        // Support login, logout and platform access routes for ZATCA configuration go to the
        // shared handlers.
        app.MapPost("/api/erp/system/zatca/support/login", handlers.ZatcaSupportLoginAsync);
        app.MapPost("/api/erp/system/zatca/support/logout", handlers.ZatcaSupportLogoutAsync);
        app.MapPost("/api/erp/system/zatca/support/access-request", handlers.RequestZatcaPlatformAccessAsync);
        app.MapGet("/api/erp/system/zatca/support/access-status", handlers.GetZatcaPlatformAccessStatusAsync);
        app.MapGet("/api/erp/system/zatca-sending", handlers.GetZatcaSendingSettingsAsync);
        app.MapPost("/api/erp/system/zatca-sending", handlers.SaveZatcaSendingSettingsAsync);
        // ZATCA setup, vault, CSR, CSID, compliance-test and lifecycle routes form the onboarding
        // surface and all go to the shared handlers.
        app.MapGet("/api/erp/system/zatca/setup", handlers.GetZatcaSetupAsync);
        app.MapPut("/api/erp/system/zatca/setup", handlers.SaveZatcaSetupAsync);
        app.MapPost("/api/erp/system/zatca/reinitialize", handlers.ReinitializeZatcaAsync);
        app.MapGet("/api/erp/system/zatca/vault", handlers.GetZatcaVaultStatusAsync);
        app.MapPost("/api/erp/system/zatca/vault/self-test", handlers.SelfTestZatcaVaultAsync);
        app.MapPost("/api/erp/system/zatca/csr", handlers.GenerateZatcaCsrAsync);
        app.MapPost("/api/erp/system/zatca/compliance-csid", handlers.RequestComplianceCsidAsync);
        app.MapPost("/api/erp/system/zatca/production-csid", handlers.RequestProductionCsidAsync);
        app.MapGet("/api/erp/system/zatca/compliance-tests", handlers.GetComplianceTestsAsync);
        app.MapPost("/api/erp/system/zatca/compliance-tests/generate", handlers.GenerateComplianceTestAsync);
        app.MapPost("/api/erp/system/zatca/compliance-tests/submit", handlers.SubmitComplianceTestAsync);
        app.MapGet("/api/erp/system/zatca/lifecycle", handlers.GetZatcaLifecycleAsync);
        app.MapPost("/api/erp/system/zatca/lifecycle/pause", handlers.PauseZatcaConnectionAsync);
        app.MapPost("/api/erp/system/zatca/lifecycle/resume", handlers.ResumeZatcaConnectionAsync);
        app.MapPost("/api/erp/system/zatca/lifecycle/retire", handlers.RetireZatcaConnectionAsync);
        app.MapPost("/api/erp/system/zatca/lifecycle/transfer", handlers.TransferZatcaConnectionAsync);
        app.MapGet("/api/erp/system/whatsapp-settings", handlers.GetWhatsAppSettingsAsync);
        app.MapPost("/api/erp/system/whatsapp-settings", handlers.SaveWhatsAppSettingsAsync);
        // Per-invoice repair, retry, pause, resume and attempt history routes require a long
        // invoice number in the path.
        app.MapGet("/api/erp/system/zatca-invoices", handlers.GetZatcaInvoiceMonitorAsync);
        app.MapPost("/api/erp/system/zatca-invoices/{invoiceNo:long}/repair", handlers.RepairZatcaInvoiceAsync);
        app.MapPost("/api/erp/system/zatca-invoices/{invoiceNo:long}/retry", handlers.RetryZatcaInvoiceAsync);
        app.MapPost("/api/erp/system/zatca-invoices/{invoiceNo:long}/pause", handlers.PauseZatcaInvoiceAsync);
        app.MapPost("/api/erp/system/zatca-invoices/{invoiceNo:long}/resume", handlers.ResumeZatcaInvoiceAsync);
        app.MapGet("/api/erp/system/zatca-invoices/{invoiceNo:long}/attempts", handlers.GetZatcaInvoiceAttemptsAsync);
        app.MapPost("/api/erp/system/zatca-invoices/batch", handlers.RunZatcaInvoiceBatchAsync);
        // Backup listing and report storage status go to the shared handlers.
        app.MapGet("/api/erp/system/database-backups", handlers.ListBackupsAsync);
        app.MapGet("/api/erp/system/report-storage", handlers.GetReportStorageStatusAsync);
        // EnsureOwnerAsync is awaited before cleanup starts and its outcome is not checked, so it
        // can stop the cleanup only by throwing.
        app.MapPost("/api/erp/system/report-storage/cleanup", async (long userNo, DatabaseBackupService backups, ReportStorageCleanupService cleanup, CancellationToken ct) =>
        {
            await backups.EnsureOwnerAsync(userNo, ct);
            return await cleanup.CleanupAsync(ct);
        });
        // Same owner gate as cleanup; LoadSettings then runs synchronously and its value is
        // returned as the response.
        app.MapGet("/api/erp/system/database-backups/settings", async (long userNo, DatabaseBackupService backups, CancellationToken ct) =>
        {
            await backups.EnsureOwnerAsync(userNo, ct);
            return backups.LoadSettings();
        });
        // The PUT hands the whole settings body to SaveSettingsAsync.
        app.MapPut("/api/erp/system/database-backups/settings", (DatabaseBackupSettings request, DatabaseBackupService backups, CancellationToken ct) =>
            backups.SaveSettingsAsync(request, ct));
        // Every Google Drive route except the callback runs its drive call through
        // AuthorizeBackupRestoreAsync, with the user number taken from the query for GETs and from
        // the body for POSTs.
        app.MapGet("/api/erp/system/database-backups/google-drive", (
            HttpContext context,
            long userNo,
            DatabaseBackupService backups,
            GoogleDriveBackupService drive,
            CancellationToken ct) => AuthorizeBackupRestoreAsync(backups, context, userNo, ct,
                () => drive.GetSettingsAsync(userNo, ct)));
        app.MapPost("/api/erp/system/database-backups/google-drive/connect", (
            HttpContext context,
            GoogleDriveConnectRequest request,
            DatabaseBackupService backups,
            GoogleDriveBackupService drive,
            CancellationToken ct) => AuthorizeBackupRestoreAsync(backups, context, request.UserNo, ct,
                () => drive.CreateConnectionUrlAsync(request, context, ct)));
        // The callback is not wrapped by AuthorizeBackupRestoreAsync;
        // CompleteConnectionResultAsync works from the incoming HttpContext alone.
        app.MapGet("/api/erp/system/database-backups/google-drive/callback", (
            HttpContext context,
            GoogleDriveBackupService drive,
            CancellationToken ct) => drive.CompleteConnectionResultAsync(context, ct));
        app.MapPost("/api/erp/system/database-backups/google-drive/upload", (
            HttpContext context,
            DatabaseBackupRequest request,
            DatabaseBackupService backups,
            GoogleDriveBackupService drive,
            CancellationToken ct) => AuthorizeBackupRestoreAsync(backups, context, request.UserNo, ct,
                () => drive.UploadAsync(request, context, ct)));
        app.MapGet("/api/erp/system/database-backups/google-drive/files", (
            HttpContext context,
            long userNo,
            DatabaseBackupService backups,
            GoogleDriveBackupService drive,
            CancellationToken ct) => AuthorizeBackupRestoreAsync(backups, context, userNo, ct,
                () => drive.ListRemoteFilesAsync(userNo, context, ct)));
        app.MapPost("/api/erp/system/database-backups/google-drive/recover", (
            HttpContext context,
            GoogleDriveRecoverRequest request,
            DatabaseBackupService backups,
            GoogleDriveBackupService drive,
            CancellationToken ct) => AuthorizeBackupRestoreAsync(backups, context, request.UserNo, ct,
                () => drive.RecoverToLocalAsync(request, context, ct)));
        app.MapPost("/api/erp/system/database-backups/google-drive/disconnect", (
            HttpContext context,
            DatabaseBackupRequest request,
            DatabaseBackupService backups,
            GoogleDriveBackupService drive,
            CancellationToken ct) => AuthorizeBackupRestoreAsync(backups, context, request.UserNo, ct,
                () => drive.DisconnectAsync(request, context, ct)));
        // Creating a local backup hands the request straight to DatabaseBackupService.CreateAsync.
        app.MapPost("/api/erp/system/database-backups", (DatabaseBackupRequest request, DatabaseBackupService backups, CancellationToken ct) =>
            backups.CreateAsync(request, ct));
        // The restore-request route checks the content type and declared length from the headers
        // before anything reads the body, so a mismatched or oversized upload is turned away
        // without being buffered.
        app.MapPost("/api/erp/system/database-backups/restore-request", (
            HttpRequest request,
            DatabaseBackupService backups,
            CancellationToken ct) =>
        {
            // Content types that SystemUpdateRouteSecurity.IsApplicationMultipart rejects get 415,
            // wrapped in a completed task because this lambda returns Task<IResult>.
            if (!SystemUpdateRouteSecurity.IsApplicationMultipart(request.ContentType))
            {
                return Task.FromResult(Results.Problem(
                    statusCode: StatusCodes.Status415UnsupportedMediaType,
                    title: "نوع الملف المرفق غير مدعوم",
                    detail: "ارفع ملف نسخة احتياطية بصيغة cdb. لم يتم قبول الطلب."));
            }
            // A declared Content-Length that the shared helper rejects gets the PayloadTooLarge
            // result.
            if (!SystemUpdateRouteSecurity.ContentLengthIsAllowed(
                    request.Headers.ContentLength))
            {
                return Task.FromResult(PayloadTooLarge());
            }
            // No user number is passed to the gate because it sits inside the multipart form,
            // which is read only when the helper invokes this callback.
            return AuthorizeBackupRestoreAsync(backups, request.HttpContext, null, ct, async () =>
            {
                var form = await request.ReadFormAsync(ct);
                // The TryParse result is discarded, so a missing or non-numeric userNo field
                // leaves userNo at 0.
                long.TryParse(form["userNo"], out var userNo);
                var file = form.Files.GetFile("file")!;
                // await using disposes the upload stream when the callback finishes, after
                // RequestRestoreAsync has consumed it.
                await using var upload = file.OpenReadStream();
                return await backups.RequestRestoreAsync(userNo, file.FileName, upload, ct);
            });
        })
            .DisableAntiforgery();
        // The restore route repeats the same header checks and gate as restore-request, then also
        // passes requestCode and unlockCode from the form.
        app.MapPost("/api/erp/system/database-backups/restore", (
            HttpRequest request,
            DatabaseBackupService backups,
            CancellationToken ct) =>
        {
            if (!SystemUpdateRouteSecurity.IsApplicationMultipart(request.ContentType))
            {
                return Task.FromResult(Results.Problem(
                    statusCode: StatusCodes.Status415UnsupportedMediaType,
                    title: "نوع الملف المرفق غير مدعوم",
                    detail: "ارفع ملف نسخة احتياطية بصيغة cdb. لم يتم قبول الطلب."));
            }
            if (!SystemUpdateRouteSecurity.ContentLengthIsAllowed(
                    request.Headers.ContentLength))
            {
                return Task.FromResult(PayloadTooLarge());
            }
            return AuthorizeBackupRestoreAsync(backups, request.HttpContext, null, ct, async () =>
            {
                var form = await request.ReadFormAsync(ct);
                long.TryParse(form["userNo"], out var userNo);
                var file = form.Files.GetFile("file")!;
                await using var upload = file.OpenReadStream();
                // A form field that is absent converts to an empty string through ToString, so
                // RestoreAsync receives "" rather than null for a missing code.
                return await backups.RestoreAsync(userNo, form["requestCode"].ToString(), form["unlockCode"].ToString(), file.FileName, upload, ct);
            });
        })
            .DisableAntiforgery();
        // Rescue inspection and creation take a directory from the body.
        app.MapPost("/api/erp/system/database-backups/rescue/inspect", (
            PostgreSqlRescueDirectoryRequest request,
            DatabaseBackupService backups,
            CancellationToken ct) => backups.InspectRescueDirectoryAsync(request.UserNo, request.Directory, ct));
        // A missing fingerprint is passed on as an empty string.
        app.MapPost("/api/erp/system/database-backups/rescue/create", (
            PostgreSqlRescueDirectoryRequest request,
            DatabaseBackupService backups,
            CancellationToken ct) => backups.CreateRescueBackupAsync(request.UserNo, request.Directory, request.Fingerprint ?? string.Empty, ct));
        // Literal GET routes under the same prefix, such as "settings" and "google-drive", outrank
        // this {fileName} parameter, so those names never reach ResolveDownload. After the owner
        // gate, the resolved path is sent as application/octet-stream with the requested name as
        // the download name.
        app.MapGet("/api/erp/system/database-backups/{fileName}", async (string fileName, long userNo, DatabaseBackupService backups, CancellationToken ct) =>
        {
            await backups.EnsureOwnerAsync(userNo, ct);
            return Results.File(backups.ResolveDownload(fileName), "application/octet-stream", fileName);
        });
        // Invoice report settings and jewelry options and layout are read and saved without an
        // authorization wrapper in this method.
        app.MapGet("/api/erp/system/invoice-report", (IOracleSalesGateway svc, CancellationToken ct) => svc.GetInvoiceReportSettingsAsync(ct));
        app.MapGet("/api/erp/jewelry-sale/options", (JewelrySaleOptionsService svc, CancellationToken ct) => svc.ReadAsync(ct));
        app.MapPost("/api/erp/jewelry-sale/options", (JewelrySaleOptionsSaveRequest request, JewelrySaleOptionsService svc, CancellationToken ct) =>
            svc.SaveAsync(request, ct));
        app.MapGet("/api/erp/jewelry-sale/invoice-layout", (JewelryInvoiceLayoutService svc, CancellationToken ct) => svc.ReadAsync(ct));
        app.MapPost("/api/erp/jewelry-sale/invoice-layout", (JewelryInvoiceLayoutSaveRequest request, JewelryInvoiceLayoutService svc, CancellationToken ct) =>
            svc.SaveAsync(request, ct));
        app.MapGet("/api/erp/system/invoice-report/options", (IOracleSalesGateway svc, CancellationToken ct) => svc.GetInvoiceReportOptionsAsync(ct));
        // Saving invoice report settings checks the "InvoiceReport" form code with true.
        app.MapPost("/api/erp/system/invoice-report", (HttpContext context, InvoiceReportSettingsSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, "InvoiceReport", true, ct,
                () => svc.SaveInvoiceReportSettingsAsync(request, ct)));
        app.MapGet("/api/erp/system/zatca-errors", (string? query, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetZatcaErrorsAsync(query, ct));
        app.MapGet("/api/erp/system/company/logo", (IOracleSalesGateway svc, CancellationToken ct) => svc.GetCompanyLogoAsync(ct));
        // Only the Bytes of the upload read by ReadUploadAsync are stored for the logo; the
        // content type and file name are not passed on.
        app.MapPost("/api/erp/system/company/logo", async (HttpRequest request, IOracleSalesGateway svc, CancellationToken ct) =>
            await svc.SaveCompanyLogoAsync((await ReadUploadAsync(request, ct)).Bytes, ct));
        app.MapGet("/api/erp/system/invoice-watermark", (IOracleSalesGateway svc, CancellationToken ct) => svc.GetInvoiceWatermarkAsync(ct));
        // The watermark upload disables antiforgery validation so a plain multipart post is
        // accepted.
        app.MapPost("/api/erp/system/invoice-watermark", async (HttpRequest request, IOracleSalesGateway svc, CancellationToken ct) =>
            await svc.SaveInvoiceWatermarkAsync((await ReadUploadAsync(request, ct)).Bytes, ct)).DisableAntiforgery();
        app.MapDelete("/api/erp/system/invoice-watermark", (IOracleSalesGateway svc, CancellationToken ct) => svc.DeleteInvoiceWatermarkAsync(ct));

        // User listing and setup are reads; user changes below go through AuthorizePrivilegedErp.
        app.MapGet("/api/erp/users", (long userNo, string? query, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetUsersAsync(userNo, query, ct));
        // Expose only the user form's small filter catalog. Opening the user
        // editor must not require the administrator to have broad branch or
        // cashier-register administration permissions first.
        app.MapGet("/api/erp/users/setup", (long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetUserAdminSetupAsync(userNo, ct));
        // User saves are checked against the body's ActorUserNo and the "Users" form code.
        app.MapPost("/api/erp/users", (HttpContext context, UserAdminSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizePrivilegedErp(platform, context, request.ActorUserNo, "Users", ct, () => svc.SaveUserAsync(request, ct)));
        // Password changes go straight to the gateway.
        app.MapPost("/api/erp/users/change-password", (PasswordChangeRequest request, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.ChangePasswordAsync(request, ct));
        // The path userNo is the user whose permissions are read; actorUserNo from the query is
        // the caller passed first to the gateway.
        app.MapGet("/api/erp/users/{userNo:long}/permissions", (long userNo, long actorUserNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetUserPermissionsAsync(actorUserNo, userNo, ct));
        // request with { UserNo = userNo } replaces any user number in the body with the one from
        // the path, so the path decides whose permissions change.
        app.MapPost("/api/erp/users/{userNo:long}/permissions", (HttpContext context, long userNo, UserPermissionsSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizePrivilegedErp(platform, context, request.ActorUserNo, "UserPermissions", ct, () => svc.SaveUserPermissionsAsync(request with { UserNo = userNo }, ct)));
        app.MapGet("/api/erp/sales-rep-groups", (long userNo, IOracleSalesGateway svc, CancellationToken ct) => svc.GetSalesRepGroupsAsync(userNo, ct));
        // Sales-rep group saves use the "SalesRepGroups" form code with the body's ActorUserNo.
        app.MapPost("/api/erp/sales-rep-groups", (HttpContext context, SalesRepGroupsSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizePrivilegedErp(platform, context, request.ActorUserNo, "SalesRepGroups", ct, () => svc.SaveSalesRepGroupsAsync(request, ct)));

        // Report, register and purchase routes are mapped by their own classes onto the same
        // application, so they share all the middleware above.
        ReportEndpoints.MapReports(app);

        RegisterEndpoints.MapRegisters(app);

        PurchaseEndpoints.MapPurchases(app);
        // Direct tax expense export takes the document number from the path and the format from
        // the suffix.
        app.MapGet("/api/tax-expenses/{documentNo:long}/export.{format}", (long documentNo, string format, long userNo, IOracleSalesGateway svc, TabularExportService export, CancellationToken ct) =>
            export.DirectTaxExpenseDocumentAsync(userNo, documentNo, format, svc, ct));
        // The gateway takes the payment filter before the status filter, so the two query values
        // are passed in that order.
        app.MapGet("/api/purchases/search", (long userNo, long? supplierNo, DateTime? fromDate, DateTime? toDate, string? q, int? status, int? payment, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SearchPurchasesAsync(userNo, supplierNo, fromDate, toDate, q, payment, status, ct));
        // The search runs to completion before the rows are exported, under the file stem
        // "purchases" and a fixed sheet title.
        app.MapGet("/api/purchases/search/export.{format}", async (string format, long userNo, long? supplierNo, DateTime? fromDate, DateTime? toDate, string? q, int? status, int? payment, IOracleSalesGateway svc, TabularExportService export, CancellationToken ct) =>
            await ExportRowsAsync(format, "المشتريات", await svc.SearchPurchasesAsync(userNo, supplierNo, fromDate, toDate, q, payment, status, ct), "purchases", export, ct));
        // includeItemBarcode stays nullable and is passed to the PDF service as received.
        app.MapPost("/api/purchases/{purchaseNo:long}/generate-pdf", (long purchaseNo, bool? includeItemBarcode, InvoicePdfService pdf, IOracleSalesGateway svc, CancellationToken ct) =>
            pdf.GeneratePurchaseAsync(purchaseNo, includeItemBarcode, svc, ct));
        app.MapGet("/api/purchases/{purchaseNo:long}/invoice.pdf", (long purchaseNo, InvoicePdfService pdf, CancellationToken ct) =>
            pdf.DownloadPurchaseAsync(purchaseNo, ct));
        app.MapGet("/api/purchases/source/{purchaseNo:long}", (long purchaseNo, long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetReturnablePurchaseAsync(userNo, purchaseNo, ct));
        app.MapGet("/api/purchases/returns/item", (long userNo, long supplierNo, long itemNo, long warehouseNo, string? barcode, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetPurchaseReturnItemQuoteAsync(userNo, supplierNo, warehouseNo, itemNo, barcode, ct));
        // Purchase returns are authorized with the whole request: false for a new return, true for
        // the update route below.
        app.MapPost("/api/purchases/returns", (PurchaseReturnRequest request, IOracleSalesGateway svc, InvoicePdfService pdf, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizePurchaseMutationAsync(platform, request, false, ct, () => svc.PostPurchaseReturnAsync(request, ct)));
        app.MapGet("/api/purchases/returns/search", (long userNo, long? supplierNo, DateTime? fromDate, DateTime? toDate, string? q, int? status, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SearchPurchaseReturnsAsync(userNo, supplierNo, fromDate, toDate, q, status, ct));
        app.MapGet("/api/purchases/returns/{returnNo:long}", (long returnNo, long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetPurchaseReturnAsync(returnNo, userNo, ct));
        app.MapPut("/api/purchases/returns/{returnNo:long}", (long returnNo, PurchaseReturnRequest request, IOracleSalesGateway svc, InvoicePdfService pdf, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizePurchaseMutationAsync(platform, request, true, ct, () => svc.UpdatePurchaseReturnAsync(returnNo, request, ct)));
        // Status changes and deletes of purchase returns use AuthorizePurchaseAccessAsync with
        // true.
        app.MapPut("/api/purchases/returns/{returnNo:long}/status", (long returnNo, PurchaseStatusRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizePurchaseAccessAsync(platform, request.UserNo, true, ct,
                () => svc.SetPurchaseReturnStatusAsync(returnNo, request, ct)));
        app.MapDelete("/api/purchases/returns/{returnNo:long}", (long returnNo, long userNo, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizePurchaseAccessAsync(platform, userNo, true, ct, () => svc.DeletePurchaseReturnAsync(returnNo, userNo, ct)));
        app.MapPost("/api/purchases/returns/{returnNo:long}/generate-pdf", (long returnNo, InvoicePdfService pdf, CancellationToken ct) =>
            pdf.GeneratePurchaseReturnAsync(returnNo, ct));
        app.MapGet("/api/purchases/returns/{returnNo:long}/invoice.pdf", (long returnNo, InvoicePdfService pdf, CancellationToken ct) =>
            pdf.DownloadPurchaseReturnAsync(returnNo, ct));
        app.MapGet("/api/erp/items/setup", (long userNo, IOracleSalesGateway svc, CancellationToken ct) => svc.GetItemAdminSetupAsync(userNo, ct));
        app.MapGet("/api/auto-parts/setup", (long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetAutoPartsSetupAsync(userNo, ct));
        // Auto-parts lookups and items check the "AutoParts" form code: saves pass true, deleting
        // a lookup passes false.
        app.MapPost("/api/auto-parts/lookups", (HttpContext context, AutoPartsLookupSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, "AutoParts", true, ct, () => svc.SaveAutoPartsLookupAsync(request, ct)));
        app.MapDelete("/api/auto-parts/lookups/{kind}/{no:long}", (HttpContext context, string kind, long no, long userNo, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, userNo, "AutoParts", false, ct,
                () => svc.DeleteAutoPartsLookupAsync(userNo, kind, no, ct)));
        app.MapGet("/api/auto-parts/items/{itemNo:long}", (long itemNo, long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetAutoPartsItemAsync(userNo, itemNo, ct));
        app.MapPost("/api/auto-parts/items", (HttpContext context, AutoPartsItemSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, "AutoParts", true, ct, () => svc.SaveAutoPartsItemAsync(request, ct)));
        // The auto-parts catalog search takes every filter as optional.
        app.MapGet("/api/auto-parts/catalog", (long userNo, string? query, long? brandNo, long? modelNo,
            long? originNo, long? qualityNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SearchAutoPartsAsync(userNo, query, brandNo, modelNo, originNo, qualityNo, ct));
        app.MapGet("/api/erp/items", (long userNo, string? query, IOracleSalesGateway svc, CancellationToken ct) => svc.SearchAdminItemsAsync(userNo, query, ct));
        // Item saves build a PlatformRequest with the user number in both of its first two
        // positions; item deletes below pass null in the second.
        app.MapPost("/api/erp/items", (ItemAdminSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeItemAsync(platform, new PlatformRequest(request.UserNo, request.UserNo, []), true, ct, () => svc.SaveAdminItemAsync(request, ct)));
        // If the gateway returns no image the route gives 404; an image without a stored content
        // type is sent as image/png.
        app.MapGet("/api/erp/items/{itemNo:long}/image", async (long itemNo, IOracleSalesGateway svc, CancellationToken ct) =>
            await svc.GetItemImageAsync(itemNo, ct) is { } image ? Results.File(image.Bytes, image.ContentType ?? "image/png") : Results.NotFound());
        // The handler returns nothing, so a successful save answers with an empty 200.
        app.MapPost("/api/erp/items/{itemNo:long}/image", async (long itemNo, long userNo, HttpRequest request, IOracleSalesGateway svc, CancellationToken ct) =>
        {
            var upload = await ReadUploadAsync(request, ct);
            await svc.SaveItemImageAsync(userNo, itemNo, upload.Bytes, upload.ContentType, ct);
        }).DisableAntiforgery();
        app.MapDelete("/api/erp/items/{itemNo:long}/image", (long itemNo, long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.DeleteItemImageAsync(userNo, itemNo, ct));
        app.MapGet("/api/erp/items/import/template.xlsx", (string? language, TabularExportService export) =>
            export.ItemImportTemplateAsync(language));
        // Authorization runs before the upload is read, so a refused caller's file is never
        // parsed. Inside, the bytes are parsed by ItemImportFileParser using the file name and
        // handed to the gateway; commit is true only when the query says true, and an omitted or
        // false value passes false.
        app.MapPost("/api/erp/items/import", (HttpRequest request, long userNo, bool? commit, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeItemAsync(platform, new PlatformRequest(userNo, userNo, []), true, ct, async () =>
            {
                var upload = await ReadUploadAsync(request, ct);
                return await svc.ImportAdminItemsAsync(new ItemImportRequest(userNo, ItemImportFileParser.Parse(upload.FileName, upload.Bytes)), commit == true, ct);
            }))
            .DisableAntiforgery();
        // Bulk price updates enter through a strict endpoint; this CRUD update
        // command deliberately has no free-form sale-price or item-balance write.
        app.MapPut("/api/erp/items/{itemNo:long}/sale-prices", (long itemNo, ItemSalePriceUpdateRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeItemAsync(platform, new PlatformRequest(request.UserNo, request.UserNo, []), false, ct, () => svc.UpdateItemSalePricesAsync(request with { ItemNo = itemNo }, ct)));
        // Deleting an item builds its PlatformRequest with null in the second position and passes
        // false to AuthorizeItemAsync.
        app.MapDelete("/api/erp/items/{itemNo:long}", (long itemNo, long userNo, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeItemAsync(platform, new PlatformRequest(userNo, null, []), false, ct, () => svc.DeleteAdminItemAsync(userNo, itemNo, ct)));
        // Inventory references are read by formName with an optional query; saves and deletes bind
        // to handler methods.
        app.MapGet("/api/erp/inventory/{formName}", (string formName, long userNo, string? query, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetInventoryReferencesAsync(userNo, formName, query, ct));
        app.MapPost("/api/erp/inventory/{formName}", SaveInventoryReference);
        app.MapDelete("/api/erp/inventory/{formName}/{no:long}", DeleteInventoryReference);

        // Inquiry, movement, warehouse-flow and export routes bind to handler methods; the literal
        // "setup" segment outranks a parameter in the same position.
        app.MapGet("/api/erp/inventory-inquiries/{formName}/setup", GetInventoryInquirySetup);
        app.MapGet("/api/erp/inventory-inquiries/{formName}", GetInventoryInquiry);
        app.MapGet("/api/erp/item-movements", GetItemMovements);
        app.MapGet("/api/erp/warehouse-flow/setup", GetWarehouseFlowSetup);
        app.MapGet("/api/erp/warehouse-flow", GetWarehouseFlow);

        app.MapGet("/api/erp/warehouse-flow/export.{format}", ExportWarehouseFlow);
        app.MapGet("/api/erp/items/export.{format}", ExportMultiUnitItems);
        app.MapGet("/api/erp/inventory-inquiries/{formName}/export.{format}", ExportInventoryInquiry);
        app.MapGet("/api/erp/item-movements/export.{format}", ExportItemMovements);
        app.MapGet("/api/sales/items/{itemNo:long}/warehouse-stock", GetItemWarehouseStocks);
        // Stock orders are addressed by a kind segment, with "search" as a literal route next to
        // the numeric document route.
        app.MapPost("/api/erp/stock-orders/{kind}", PostStockOrder);
        app.MapGet("/api/erp/stock-orders/{kind}/search", SearchStockOrders);
        app.MapGet("/api/erp/stock-orders/{kind}/{documentNo:long}", GetStockOrder);
        app.MapPost("/api/erp/warehouse-transfers", PostWarehouseTransfer);
        app.MapGet("/api/erp/warehouse-transfers/search", SearchWarehouseTransfers);
        app.MapGet("/api/erp/warehouse-transfers/{documentNo:long}", GetWarehouseTransfer);
        // Warehouse transfer documents can be downloaded, generated or queued for WhatsApp by
        // document number.
        app.MapGet("/api/erp/warehouse-transfers/{documentNo:long}/document.pdf", GetWarehouseTransferDocument);
        app.MapPost("/api/erp/warehouse-transfers/{documentNo:long}/generate-pdf", GenerateWarehouseTransferDocument);
        app.MapPost("/api/erp/warehouse-transfers/{documentNo:long}/whatsapp", QueueWarehouseTransferWhatsApp);
        app.MapPost("/api/erp/stock-counts", PostStockCount);
        app.MapPut("/api/erp/stock-counts/{countNo:long}", UpdateStockCount);
        app.MapGet("/api/erp/stock-counts/search", SearchStockCounts);
        app.MapGet("/api/erp/stock-counts/{countNo:long}", GetStockCountReport);
        // "pending" never reaches the {countNo:long} routes, because the long constraint rejects
        // it.
        app.MapGet("/api/erp/stock-counts/pending", GetPendingStockCount);
        app.MapPost("/api/erp/stock-counts/approve", ApproveStockBalance);
        app.MapGet("/api/erp/stock-counts/{countNo:long}/export.{format}", ExportStockCountReport);
        // The pending-count export needs warehouseNo and language in the query; missing either
        // fails binding with 400.
        app.MapGet("/api/erp/stock-counts/pending/export.{format}", (string format, long userNo, long warehouseNo, string language, IOracleSalesGateway svc, TabularExportService export, CancellationToken ct) =>
            export.PendingStockCountsAsync(userNo, warehouseNo, format, language, svc, ct));
        // Opening inventory is posted only through AuthorizePrivilegedErp with the
        // "OpeningInventory" form code.
        app.MapPost("/api/erp/opening-inventory", (HttpContext context, OpeningInventoryRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizePrivilegedErp(platform, context, request.UserNo, "OpeningInventory", ct, () => svc.PostOpeningInventoryAsync(request, ct)));
        // Barcode label PDFs are created from the request body and later fetched by file name.
        app.MapPost("/api/erp/barcode-labels", (BarcodeLabelRequest request, BarcodeLabelPdfService labels, CancellationToken ct) =>
            labels.CreateAsync(request, ct));
        app.MapGet("/api/erp/barcode-labels/printers", (BarcodeLabelPdfService labels, CancellationToken ct) =>
            labels.GetPrintersAsync(ct));
        app.MapGet("/api/erp/barcode-labels/{fileName}", (string fileName, BarcodeLabelPdfService labels) => labels.Download(fileName));
        app.MapPost("/api/sales/device-service", (DeviceServiceRequest request, DeviceServiceLabelService labels, CancellationToken ct) =>
            labels.ExecuteAsync(request, ct));
        // A label file name the service cannot resolve gives 404; otherwise the file is sent as a
        // PDF.
        app.MapGet("/api/sales/device-service/labels/{fileName}", (string fileName, DeviceServiceLabelService labels) => labels.GetPath(fileName) is { } path ? Results.File(path, "application/pdf", fileName) : Results.NotFound());
        // totalPayment and paidAmount are required decimals in the query; omitting either fails
        // binding before the gateway is called.
        app.MapGet("/api/customers/{customerNo:long}/balance", (long customerNo, long userNo, decimal totalPayment, decimal paidAmount, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetCustomerBalanceAsync(userNo, customerNo, totalPayment, paidAmount, ct));
        // A sale is authorized first, then posted, then a WhatsApp notification is queued and the
        // ZATCA signal pulsed, in that order, so the sale is already stored when the notifications
        // are queued.
        app.MapPost("/api/sales", async (
            SaleDraftRequest request,
            IOracleSalesGateway svc,
            ZatcaWakeSignal zatcaWakeSignal,
            WhatsAppOperationNotifier whatsAppWake,
            PlatformIntegrationService platform,
            CancellationToken ct) =>
        {
            // The financial intent is true when there is no positive customer number or any
            // non-zero receipt amount. Example: CustomerNo 42 with ReceiptAmount 0 gives false;
            // CustomerNo null or 0 gives true; CustomerNo 42 with ReceiptAmount -10 gives true,
            // because Math.Abs makes the negative amount count.
            var platformAccess = await platform.AuthorizeOperationMutationAsync(new PlatformDocumentRequest(
                request.UserNo,
                request.UserNo,
                [],
                new PlatformFinancialIntent(
                    request.CustomerNo is not > 0
                        || Math.Abs(request.ReceiptAmount) > 0),
                "POST /api/sales"), ct);
            // A refusal returns the platform's failure result before anything is posted.
            if (!platformAccess.IsAllowed) return platformAccess.Failure!;
            var response = await svc.PostSaleAsync(request, ct);
            // The last argument tells the notifier whether the sale has a positive customer
            // number.
            await whatsAppWake.EnqueueAsync("SALE", response.SaleNo, request.UserNo, request.CustomerNo is > 0, ct);
            // Pulse wakes the shared ZATCA signal without waiting, so the response is not delayed
            // by submission work.
            zatcaWakeSignal.Pulse();
            return Results.Ok(response);
        });
        app.MapGet("/api/sales/{saleNo:long}/details", (long saleNo, long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetSavedSaleAsync(userNo, saleNo, ct));
        app.MapGet("/api/tailoring/customers/{customerNo:long}/people", (long customerNo, long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetTailoringPeopleAsync(userNo, customerNo, ct));
        app.MapPost("/api/tailoring/people", (TailoringPersonSaveRequest request, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SaveTailoringPersonAsync(request, ct));
        // The flag is inverted compared with the salon route: activeOnly=true passes false to the
        // gateway, while an omitted or false value passes true.
        app.MapGet("/api/tailoring/fields", (long userNo, bool? activeOnly, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetTailoringFieldsAsync(userNo, activeOnly != true, ct));
        app.MapPost("/api/tailoring/fields", (TailoringFieldSaveRequest request, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SaveTailoringFieldAsync(request, ct));
        app.MapGet("/api/returns/source/{saleNo:long}", (long saleNo, long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetReturnableSaleAsync(userNo, saleNo, ct));
        // Returns carry a financial intent of true; after a successful post the callback pulses
        // the ZATCA signal and then queues a "SALE_RETURN" notification with false.
        app.MapPost("/api/returns", (SaleReturnRequest request, IOracleSalesGateway svc, ZatcaWakeSignal wakeSignal, WhatsAppOperationNotifier whatsAppNotifier, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeOperationMutationAsync(platform, request.UserNo, new PlatformFinancialIntent(true), "POST /api/returns",
                ct, () => svc.PostSaleReturnAsync(request, ct),
                response => { wakeSignal.Pulse(); return whatsAppNotifier.EnqueueAsync("SALE_RETURN", response.ReturnNo, request.UserNo, false, ct); }));
        // Reservations are authorized with no financial intent.
        app.MapPost("/api/reservations", (ReservationDraftRequest request, IOracleSalesGateway svc, ReservationPdfService documents, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeOperationMutationAsync(platform, request.UserNo, null,
                "POST /api/reservations",
                ct, () => svc.PostReservationAsync(request, ct)));
        app.MapGet("/api/reservations/search", (long userNo, string? q, string? userName, DateTime? fromDate, DateTime? toDate, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SearchReservationsAsync(userNo, q, userName, fromDate, toDate, ct));
        // The endpoint code is built from the real number, so reservation 17 is checked as "DELETE
        // /api/reservations/17"; the PUT below does the same.
        app.MapDelete("/api/reservations/{reservationNo:long}", (long reservationNo, long userNo, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeOperationDeleteAsync(platform, new PlatformDocumentRequest(userNo, null, []),
                $"DELETE /api/reservations/{reservationNo}", ct, () => svc.DeleteReservationAsync(userNo, reservationNo, ct)));
        app.MapGet("/api/reservations/{reservationNo:long}", (long reservationNo, long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetReservationAsync(userNo, reservationNo, ct));
        app.MapPut("/api/reservations/{reservationNo:long}", (long reservationNo, ReservationDraftRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeOperationMutationAsync(platform, request.UserNo, null,
                $"PUT /api/reservations/{reservationNo}", ct, () => svc.UpdateReservationAsync(reservationNo, request, ct)));
        app.MapGet("/api/reservations/{reservationNo:long}/document.pdf", (long reservationNo, ReservationPdfService documents) =>
            documents.DownloadAsync(reservationNo));
        // Generation and WhatsApp sending both pass through EnsureDocumentCheckpointAsync with
        // kind "reservation"; userNo may be omitted.
        app.MapPost("/api/reservations/{reservationNo:long}/generate-pdf", (long reservationNo, long? userNo, ReservationPdfService documents, IOracleSalesGateway svc, CancellationToken ct) =>
            EnsureDocumentCheckpointAsync(documents, svc, userNo, "reservation", reservationNo, ct, () =>
                documents.GenerateAsync("erp/system/company", reservationNo, ct)));
        app.MapPost("/api/reservations/{reservationNo:long}/whatsapp", (long reservationNo, long? userNo, ReservationPdfService documents, IOracleSalesGateway svc, CancellationToken ct) =>
            EnsureDocumentCheckpointAsync(documents, svc, userNo, "reservation", reservationNo, ct, () =>
                documents.SendWhatsAppAsync("erp/system/company", reservationNo, ct)));
        app.MapGet("/api/receipts/setup", (long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetReceiptSetupAsync(userNo, ct));
        // Receipts carry a financial intent of true and queue a "RECEIPT" notification with false
        // after posting.
        app.MapPost("/api/receipts", (ReceiptRequest request, IOracleSalesGateway svc, ReceiptPdfService documents, WhatsAppOperationNotifier whatsAppNotifier, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeOperationMutationAsync(platform, request.UserNo, new PlatformFinancialIntent(true), "POST /api/receipts",
                ct, () => svc.PostReceiptAsync(request, ct),
                response => whatsAppNotifier.EnqueueAsync("RECEIPT", response.ReceiptNo, request.UserNo, false, ct)));
        // Only an already generated receipt PDF is served; when no file exists the route gives 404
        // rather than generating one.
        app.MapGet("/api/receipts/{receiptNo:long}/document.pdf", (long receiptNo, ReceiptPdfService documents) => documents.GetExistingPath(receiptNo) is { } path ? Results.File(path, "application/pdf", $"receipt-{receiptNo}.pdf") : Results.NotFound());
        app.MapPost("/api/receipts/{receiptNo:long}/generate-pdf", (long receiptNo, ReceiptPdfService documents, CancellationToken ct) => documents.GenerateAsync(receiptNo, ct));
        app.MapGet("/api/accounting/vouchers/setup", (long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetAccountingVoucherSetupAsync(userNo, ct));
        // A missing q is passed as an empty string.
        app.MapGet("/api/accounting/accounts", (long userNo, string? q, int kind, bool debitSide, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SearchAccountingAccountsAsync(userNo, q ?? string.Empty, kind, debitSide, ct));
        app.MapGet("/api/accounting/vouchers/account-roots", (long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetVoucherAccountRootsAsync(userNo, ct));
        app.MapGet("/api/accounting/vouchers/account-root-options", (long userNo, string scope, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SearchVoucherAccountRootOptionsAsync(userNo, scope, ct));
        app.MapPut("/api/accounting/vouchers/account-roots", (VoucherAccountRootRequest request, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SaveVoucherAccountRootsAsync(request, ct));
        app.MapGet("/api/accounting/vouchers", (long userNo, string? q, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SearchAccountingVouchersAsync(userNo, q, ct));
        // The && short-circuits, so the PDF path is looked up only when the gateway returns the
        // voucher for this user; either miss gives 404.
        app.MapGet("/api/accounting/vouchers/{voucherNo:long}/document.pdf",
            async (long voucherNo, long userNo, IOracleSalesGateway svc, ReceiptPdfService documents, CancellationToken ct) =>
            await svc.GetAccountingVoucherForActionAsync(userNo, voucherNo, ct) is not null && documents.GetExistingPath(voucherNo) is { } path
                ? Results.File(path, "application/pdf", $"voucher-{voucherNo}.pdf") : Results.NotFound());
        // The voucher must be visible to the user and GenerateAsync must return true for the route
        // to answer success; otherwise it gives 404.
        app.MapPost("/api/accounting/vouchers/{voucherNo:long}/prepare-pdf",
            async (long voucherNo, long userNo, IOracleSalesGateway svc, ReceiptPdfService documents, CancellationToken ct) =>
            await svc.GetAccountingVoucherForActionAsync(userNo, voucherNo, ct) is not null && await documents.GenerateAsync(voucherNo, ct)
                ? Results.Ok(new { success = true }) : Results.NotFound());
        app.MapPost("/api/accounting/vouchers/{voucherNo:long}/whatsapp",
            (long voucherNo, long userNo, IOracleSalesGateway svc, ReceiptPdfService documents, AccountStatementWhatsAppService whatsApp, CancellationToken ct) =>
            whatsApp.SendVoucherPdfAsync(userNo, svc, documents, voucherNo, ct));
        // VoucherType above 0 checks "AccountingVouchers"; 0 or below checks "IncomingPayment".
        // Create and update both pass true.
        app.MapPost("/api/accounting/vouchers", (HttpContext context, AccountingVoucherRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, request.VoucherType > 0 ? "AccountingVouchers" : "IncomingPayment",
                true, ct, () => svc.PostAccountingVoucherAsync(request, ct)));
        app.MapPut("/api/accounting/vouchers/{voucherNo:long}", (HttpContext context, long voucherNo, AccountingVoucherRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, request.VoucherType > 0 ? "AccountingVouchers" : "IncomingPayment",
                true, ct, () => svc.UpdateAccountingVoucherAsync(voucherNo, request, ct)));
        // The delete route receives no voucher type, so it always checks "IncomingPayment" with
        // false.
        app.MapDelete("/api/accounting/vouchers/{voucherNo:long}", (HttpContext context, long voucherNo, long userNo, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, userNo, "IncomingPayment",
                false, ct, () => svc.DeleteAccountingVoucherAsync(userNo, voucherNo, ct)));
        app.MapGet("/api/reports/vouchers", (long userNo, DateTime fromDate, DateTime toDate, int? kind, long? selectedUserNo, long? bankAccountNo, long? activityNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetVoucherReportAsync(userNo, fromDate, toDate, kind, bankAccountNo, selectedUserNo, activityNo, ct));
        app.MapGet("/api/reports/tax-declaration", (long userNo, DateTime fromDate, DateTime toDate, long? accountNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetTaxDeclarationAsync(userNo, fromDate, toDate, accountNo, ct));
        app.MapGet("/api/reports/unbalanced-journals", (long userNo, DateTime? fromDate, DateTime? toDate, long? activityNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetUnbalancedJournalsAsync(userNo, fromDate, toDate, activityNo, ct));
        app.MapGet("/api/reports/agent-movement", (long userNo, DateTime fromDate, DateTime toDate, long? jobNo, long? partyNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetAgentMovementAsync(userNo, fromDate, toDate, jobNo, partyNo, ct));
        app.MapGet("/api/reports/agent-period", (long userNo, DateTime fromDate, DateTime toDate, long? agentNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetAgentClosingsPeriodAsync(userNo, fromDate, toDate, agentNo, ct));
        // The operational report export takes the kind from the path and all filters as optional
        // query values.
        app.MapGet("/api/reports/operations/{kind}/export.{format}", async (string kind, string format, long userNo, DateTime fromDate, DateTime toDate, int? jobKind, long? agentNo, long? jobNo, long? partyNo, IOracleSalesGateway svc, TabularExportService export, CancellationToken ct) =>
            await export.OperationalReportAsync(userNo, kind, format, fromDate, toDate, jobKind, agentNo, jobNo, partyNo, svc, ct));
        app.MapGet("/api/accounting/journals", (long userNo, long? yearNo, long? accountNo, long? entryNo, DateTime? fromDate, DateTime? toDate, string? search, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SearchJournalEntriesAsync(userNo, entryNo, yearNo, accountNo, fromDate, toDate, search, ct));
        app.MapGet("/api/accounting/journals/setup", (long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetJournalEntrySetupAsync(userNo, ct));
        app.MapGet("/api/accounting/journals/accounts", (long userNo, string? q, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SearchJournalAccountsAsync(userNo, q ?? string.Empty, ct));
        app.MapGet("/api/accounting/journals/{entryNo:long}", (long entryNo, long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetJournalEntryAsync(userNo, entryNo, ct));
        app.MapGet("/api/accounting/invoices/{invoiceNo:long}/journals", (long invoiceNo, long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetInvoiceJournalEntryNumbersAsync(userNo, invoiceNo, ct));
        // Journal entries use the "JournalVouchers" form code: true for create and update, false
        // for delete.
        app.MapPost("/api/accounting/journals", (HttpContext context, JournalEntrySaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, "JournalVouchers", true, ct, () => svc.SaveJournalEntryAsync(request, ct)));
        // request with { EntryNo = entryNo } makes the path number win over any entry number in
        // the body.
        app.MapPut("/api/accounting/journals/{entryNo:long}", (HttpContext context, long entryNo, JournalEntrySaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, "JournalVouchers", true, ct, () => svc.SaveJournalEntryAsync(request with { EntryNo = entryNo }, ct)));
        app.MapDelete("/api/accounting/journals/{entryNo:long}", (HttpContext context, long entryNo, long userNo, long? serialNo, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, userNo, "JournalVouchers", false, ct,
                () => svc.DeleteJournalEntryAsync(userNo, entryNo, serialNo, ct)));
        app.MapGet("/api/accounting/journals/{entryNo:long}/print.pdf", (long entryNo, long userNo, IOracleSalesGateway svc, TabularExportService documents, CancellationToken ct) =>
            documents.DownloadJournalEntryAsync(userNo, entryNo, svc, ct));
        // When parentNo is given the gateway overload for that parent is used; without it, the
        // root-level overload.
        app.MapGet("/api/accounting/account-tree", (long userNo, string scope, long? parentNo, IOracleSalesGateway svc, CancellationToken ct) =>
            parentNo is { } parent ? svc.GetAccountTreeAsync(userNo, scope, parent, ct) : svc.GetAccountTreeAsync(userNo, scope, ct));
        // A body without ParentAccountNo checks "AccountTree", one with a parent checks
        // "Accounts"; the flag is true only when AccountNo is null, meaning a new account.
        app.MapPost("/api/accounting/account-tree", (HttpContext context, AccountTreeSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, request.ParentAccountNo is null ? "AccountTree" : "Accounts", request.AccountNo is null, ct,
                () => svc.SaveAccountTreeAsync(request, ct)));
        // Updates always check "Accounts" with true, and the path accountNo replaces the body's.
        app.MapPut("/api/accounting/account-tree/{accountNo:long}", (HttpContext context, long accountNo, AccountTreeSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, "Accounts", true, ct, () => svc.SaveAccountTreeAsync(request with { AccountNo = accountNo }, ct)));
        app.MapDelete("/api/accounting/account-tree/{accountNo:long}", (HttpContext context, long accountNo, long userNo, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, userNo, "Accounts", false, ct,
                () => svc.DeleteAccountTreeAsync(userNo, accountNo, ct)));
        app.MapGet("/api/accounting/account-tree/print.pdf", (long userNo, IOracleSalesGateway svc, TabularExportService documents, CancellationToken ct) =>
            documents.AccountTreeAsync(userNo, svc, ct));
        app.MapGet("/api/accounting/reports/{formName}/setup", (string formName, long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetAccountingReportSetupAsync(userNo, formName, ct));
        app.MapGet("/api/accounting/reports/{formName}/accounts", (string formName, long userNo, string? q, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SearchReportAccountsAsync(userNo, formName, q, ct));
        // The statement needs accountNo and a date range; currencyNo is optional.
        app.MapGet("/api/accounting/account-statement", (long userNo, long accountNo, DateTime fromDate, DateTime toDate, long? currencyNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetAccountStatementAsync(userNo, accountNo, fromDate, toDate, currencyNo, ct));
        app.MapGet("/api/accounting/account-statement/whatsapp-recipient", (long userNo, long accountNo, DateTime fromDate, DateTime toDate, long? currencyNo, IOracleSalesGateway svc, AccountStatementWhatsAppService whatsApp, CancellationToken ct) =>
            whatsApp.ResolveAsync(accountNo, string.Empty, ct));
        // Statement sending hands the gateway, export service and configuration to the WhatsApp
        // service, which does the rest.
        app.MapPost("/api/accounting/account-statement/whatsapp", (AccountStatementWhatsAppRequest request, IOracleSalesGateway svc, AccountStatementWhatsAppService whatsApp, TabularExportService export, IConfiguration configuration, CancellationToken ct) =>
            whatsApp.SendAsync(svc, export, configuration, request, ct));
        app.MapGet("/api/accounting/trial-balance", (long userNo, DateTime fromDate, DateTime toDate, long? accountNo, long? currencyNo, int? level, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetTrialBalanceAsync(userNo, fromDate, toDate, currencyNo, accountNo, level, ct));
        app.MapGet("/api/accounting/profit-loss", (long userNo, DateTime fromDate, DateTime toDate, long? currencyNo, int? level, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetProfitLossAsync(userNo, fromDate, toDate, currencyNo, level, ct));
        app.MapGet("/api/accounting/balance-sheet", (long userNo, string type, DateTime fromDate, DateTime toDate, long? currencyNo, int? level, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetBalanceSheetAsync(userNo, type, fromDate, toDate, currencyNo, level, ct));
        app.MapGet("/api/accounting/cash-movement", (long userNo, DateTime fromDate, DateTime toDate, long? accountNo, long? selectedUserNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetCashMovementAsync(userNo, fromDate, toDate, accountNo, selectedUserNo, ct));
        // One route serves every accounting report export; kind and format come from the path, and
        // the cash-movement PDF service is passed along with the export service.
        app.MapGet("/api/accounting/reports/{kind}/export.{format}", async (string kind, string format, long userNo, DateTime fromDate, DateTime toDate, long? accountNo, long? currencyNo, long? selectedUserNo, int? level, long? bankAccountNo, long? partyNo, string? balanceType, string? section, string? loginFolio, string? logoutFolio, IOracleSalesGateway svc, TabularExportService export, CashMovementPdfService cashMovementPdf, CancellationToken ct) =>
            await export.AccountingReportAsync(userNo, kind, format, fromDate, toDate, accountNo, currencyNo, selectedUserNo, level, bankAccountNo, partyNo, balanceType, section, loginFolio, logoutFolio, svc, cashMovementPdf, ct));
        app.MapPost("/api/accounting/cash-movement/whatsapp", (CashMovementWhatsAppRequest request, IOracleSalesGateway svc, AccountStatementWhatsAppService whatsApp, CashMovementPdfService documents, IConfiguration configuration, CancellationToken ct) =>
            whatsApp.SendCashMovementAsync(svc, documents, configuration, request, ct));

        app.MapGet("/api/agent-closing", (long userNo, long? selectedUserNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetAgentClosingDashboardAsync(userNo, selectedUserNo, ct));
        app.MapGet("/api/agent-closing/{closingNo:long}", (long closingNo, long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetAgentClosingDetailsAsync(userNo, closingNo, ct));
        // The closing details are fetched first, then rendered; paper defaults to "a4" when
        // omitted.
        app.MapGet("/api/agent-closing/{closingNo:long}/report.pdf",
            async (long closingNo, long userNo, string? paper, IOracleSalesGateway svc, AgentClosingPdfService documents, CancellationToken ct) =>
            Results.File(await documents.GenerateAsync(await svc.GetAgentClosingDetailsAsync(userNo, closingNo, ct), ct, paper ?? "a4"), "application/pdf", $"agent-closing-{closingNo}.pdf"));
        // Evaluation runs inside out: details are fetched, rendered to PDF, saved under
        // "agent-closings" as "{closingNo}.pdf", and only then queued for WhatsApp with the saved
        // result.
        app.MapPost("/api/agent-closing/{closingNo:long}/whatsapp",
            async (long closingNo, long userNo, IOracleSalesGateway svc, AgentClosingPdfService documents, IConfiguration configuration, CancellationToken ct) =>
            await svc.QueueAgentClosingWhatsAppAsync(userNo, closingNo, await AccountStatementWhatsAppService.SaveAsync(configuration, "agent-closings", $"{closingNo}.pdf",
                await documents.GenerateAsync(await svc.GetAgentClosingDetailsAsync(userNo, closingNo, ct), ct), ct), ct));
        // Closing an agent's movement carries a financial intent of true and acts on
        // SelectedUserNo from the body.
        app.MapPost("/api/agent-closing/close", (AgentClosingRequest request, IOracleSalesGateway svc, AgentClosingPdfService documents, IConfiguration configuration, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeOperationMutationAsync(platform, request.UserNo, new PlatformFinancialIntent(true), "POST /api/agent-closing/close",
                ct, () => svc.CloseAgentMovementAsync(request.UserNo, request.SelectedUserNo, ct)));

        app.MapGet("/api/quotes", (long userNo, string? q, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SearchQuotesAsync(userNo, q ?? string.Empty, ct));
        app.MapGet("/api/quotes/{quoteNo:long}", (long quoteNo, long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetQuoteAsync(userNo, quoteNo, ct));
        // A quote with a positive QuoteNo is authorized as "PUT /api/quotes/{quoteNo}" even though
        // it arrives by POST; QuoteNo null or 0 is authorized as "POST /api/quotes".
        app.MapPost("/api/quotes", (QuoteDraftRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeOperationMutationAsync(platform, request.UserNo, null,
                request.QuoteNo is > 0 ? "PUT /api/quotes/{quoteNo}" : "POST /api/quotes",
                ct, () => svc.SaveQuoteAsync(request, ct)));
        // GenerateAsync returns a path or null; null gives 404.
        app.MapGet("/api/quotes/{quoteNo:long}/report.pdf", async (long quoteNo, long userNo, QuotePdfService pdf, CancellationToken ct) =>
            await pdf.GenerateAsync(userNo, quoteNo, ct) is { } path ? Results.File(path, "application/pdf", $"quote-{quoteNo}.pdf") : Results.NotFound());
        // With DirectPrint true, the generated PDF is sent to the named printer and the response
        // reports the report URL, print result, printer and copies; otherwise the PDF itself is
        // returned. A missing quote gives 404 in both cases.
        app.MapPost("/api/quotes/{quoteNo:long}/print", async (long quoteNo, long userNo, CashierPrintRequest? request, QuotePdfService quotePdf, InvoicePdfService invoicePdf, CancellationToken ct) =>
            await quotePdf.GenerateAsync(userNo, quoteNo, ct) is not { } path ? Results.NotFound()
            : request is { DirectPrint: true } ? Results.Ok(new CashierPrintResponse($"/api/quotes/{quoteNo}/report.pdf?userNo={userNo}",
                await invoicePdf.PrintFileAsync(path, request.PrinterName, request.Copies, ct), request.PrinterName, request.Copies))
            : Results.File(path, "application/pdf", $"quote-{quoteNo}.pdf"));
        // WhatsApp sending first generates the quote PDF, then queues it with the stored WhatsApp
        // settings.
        app.MapPost("/api/quotes/{quoteNo:long}/send-whatsapp", async (long quoteNo, long userNo, QuotePdfService pdf, IOracleSalesGateway svc, CancellationToken ct) =>
            await pdf.GenerateAsync(userNo, quoteNo, ct) is { } path
                ? Results.Ok(await pdf.QueueWhatsAppAsync(userNo, quoteNo, path, await svc.GetWhatsAppSettingsAsync(ct), ct)) : Results.NotFound());
        // A missing q is passed as an empty string.
        app.MapGet("/api/sales/search", (long userNo, string? q, DateTime? fromDate, DateTime? toDate, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SearchSalesAsync(userNo, q ?? string.Empty, fromDate, toDate, ct));
        app.MapGet("/api/sales/last", (long userNo, IOracleSalesGateway svc, CancellationToken ct) => svc.GetLastSaleForUserAsync(userNo, ct));
        app.MapGet("/api/sales/insights/product", (long userNo, long itemNo, string? barcode, long? customerNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetProductPriceInsightAsync(userNo, itemNo, barcode, customerNo, ct));
        // wholesale is a required boolean; omitting it fails binding with 400.
        app.MapGet("/api/sales/barcode/resolve", (long userNo, string barcode, bool wholesale, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.ResolveSalesBarcodeAsync(userNo, barcode, wholesale, ct));
        app.MapGet("/api/erp/system/scale-barcode", (IOracleSalesGateway svc, CancellationToken ct) => svc.GetScaleBarcodeSettingsAsync(ct));
        // The acting user comes from the query while the settings come from the body; the save is
        // checked against "ScaleBarcode" with true.
        app.MapPost("/api/erp/system/scale-barcode", (HttpContext context, long userNo, ScaleBarcodeSettingsSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, userNo, "ScaleBarcode", true, ct, () => svc.SaveScaleBarcodeSettingsAsync(request, ct)));
        app.MapGet("/api/sales/insights/customer/{customerNo:long}", (long customerNo, long userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetCustomerSalesInsightAsync(userNo, customerNo, ct));
        // Invoice download, generation, print and resend routes are served by InvoicePdfService by
        // sale number.
        app.MapGet("/api/sales/{saleNo:long}/invoice.pdf", (long saleNo, InvoicePdfService pdf, CancellationToken ct) => pdf.DownloadAsync(saleNo, ct));
        // HasReplacementConfirmation reads the request to decide whether a replacement copy was
        // confirmed; the same helper feeds the cashier routes below.
        app.MapGet("/api/sales/{saleNo:long}/print-copy.pdf", (long saleNo, HttpRequest request, InvoicePdfService pdf, CancellationToken ct) =>
            pdf.DownloadCashierPrintCopyAsync(saleNo, HasReplacementConfirmation(request), ct));
        app.MapPost("/api/sales/{saleNo:long}/print-copy", (long saleNo, InvoicePdfService pdf, CancellationToken ct) =>
            pdf.RecordPrintCopyAttemptAsync(saleNo, ct));
        app.MapGet("/api/sales/{saleNo:long}/invoice-status", (long saleNo, InvoicePdfService pdf) =>
            pdf.GetArtifactStatus(saleNo));
        // The XML is loaded from the PDF/A-3 service and returned as application/xml; a sale
        // without it gives 404.
        app.MapGet("/api/sales/{saleNo:long}/invoice.xml", async (long saleNo, PdfA3InvoiceService pdfA3, CancellationToken ct) => await pdfA3.LoadZatcaXmlAsync(saleNo, ct) is { } xml ? Results.Text(xml, "application/xml") : Results.NotFound());
        app.MapPost("/api/sales/{saleNo:long}/generate-pdf", (long saleNo, InvoicePdfService invoicePdf, CancellationToken ct) =>
            invoicePdf.GenerateSaleAsync(saleNo, ct));
        app.MapPost("/api/sales/{saleNo:long}/invoice.pdf", (long saleNo, InvoicePdfService invoicePdf, CancellationToken ct) =>
            invoicePdf.DownloadOrGenerateSaleAsync(saleNo, ct));
        app.MapPost("/api/sales/{saleNo:long}/invoice-print", (long saleNo, CashierPrintRequest? request, InvoicePdfService pdf, CancellationToken ct) =>
            pdf.PrintAsync(saleNo, request, ct));
        app.MapPost("/api/sales/{saleNo:long}/resend-whatsapp", (long saleNo, long userNo, InvoicePdfService pdf, IOracleSalesGateway svc, CancellationToken ct) =>
            pdf.ResendSaleWhatsAppAsync(saleNo, userNo, svc, ct));
        app.MapGet("/api/sales/cashier/printers", (BarcodeLabelPdfService labels, CancellationToken ct) => labels.GetCompactPrintersAsync(ct));
        app.MapGet("/api/printing/server-printers", (BarcodeLabelPdfService labels, CancellationToken ct) =>
            labels.GetServerPrintersAsync(ct));
        // The kitchen ticket body is taken as a raw JsonElement and handed, with the client
        // factory, to KitchenTicketPrinter.
        app.MapPost("/api/printing/kitchen-ticket", (System.Text.Json.JsonElement request, IHttpClientFactory http, CancellationToken ct) =>
            KitchenTicketPrinter.PrintAsync(request, http, ct));
        app.MapGet("/api/sales/{saleNo:long}/cashier.pdf", (long saleNo, HttpRequest request, InvoicePdfService pdf, ZatcaWakeSignal wake, CancellationToken ct) =>
            pdf.DownloadCashierAsync(saleNo, HasReplacementConfirmation(request), ct, wake));
        // Access is checked first with PlatformDeliveryIntent.CashierPrint; a Failure from the
        // check is returned as the response and the transaction is never built.
        app.MapGet("/api/sales/{saleNo:long}/cashier-data", async (long saleNo, HttpRequest request, InvoicePdfService pdf, PlatformIntegrationService platform, IOracleSalesGateway gateway, ZatcaWakeSignal wake, CancellationToken ct) =>
        {
            var summary = await AuthorizeReceiptInvoiceAccessAsync(request.HttpContext, platform, saleNo,
                "cashier receipt data", PlatformDeliveryIntent.CashierPrint, ct);
            if (summary.Failure is { } denied) return denied;
            // A transaction with a null Payload gives 404; otherwise only the payload is returned.
            var transaction = await pdf.GetCashierTransactionAsync(saleNo,
                HasReplacementConfirmation(request), ct, wake);
            return transaction.Payload is null ? Results.NotFound() : Results.Ok(transaction.Payload);
        });
        // Same access check as cashier-data, then the raw model is built with false as the fifth
        // argument.
        app.MapGet("/api/sales/{saleNo:long}/cashier-raw", async (long saleNo, HttpContext context, InvoicePdfService pdf, PlatformIntegrationService platform, IOracleSalesGateway gateway, IHttpClientFactory http, ZatcaWakeSignal wake, CancellationToken ct) =>
        {
            var summary = await AuthorizeReceiptInvoiceAccessAsync(context, platform, saleNo,
                "raw cashier", PlatformDeliveryIntent.CashierPrint, ct);
            if (summary.Failure is { } denied) return denied;
            // Fully qualified because this Program is in the global namespace, while
            // BuildCashierPrintModelAsync belongs to the Program in DalviVex.Api.
            var transaction = await DalviVex.Api.Program.BuildCashierPrintModelAsync(saleNo, pdf, platform, gateway, false, ct);
            return transaction is null ? Results.NotFound() : Results.Ok(transaction);
        });
        // User-confirmed replacement remains a server-side administrative
        // artifact action. Normal reuse is read-only; do not dispatch Code 39,
        // which old thermals may fail silently through OpenPOSPrintPDF().
        app.MapPost("/api/sales/{saleNo:long}/cashier-print", async (long saleNo, HttpContext context, CashierPrintRequest? request, InvoicePdfService pdf, PlatformIntegrationService platform, IOracleSalesGateway gateway, IHttpClientFactory http, ZatcaWakeSignal wake, CancellationToken ct) =>
        {
            // The same cashier access check runs before any print work.
            var summary = await AuthorizeReceiptInvoiceAccessAsync(context, platform,
                saleNo, "cashier artifact", PlatformDeliveryIntent.CashierPrint, ct);
            if (summary.Failure is { } denied) return denied;
            // With DirectPrint true, a single print candidate is built with priority 1, the
            // requested printer and the user number stored in HttpContext.Items under
            // "AuthenticatedUserNo"; the cast requires that item to be present and a long.
            // Otherwise the list is empty. Copies default to 1 when no request body is sent.
            return await pdf.PrintCashierAsync(saleNo, HasReplacementConfirmation(context.Request), ct, wake,
                keyNo => Task.FromResult<(IResult?, IReadOnlyList<InvoicePrintCandidate>)>((null, request is { DirectPrint: true }
                    ? [new InvoicePrintCandidate(1, request.PrinterName, new InvoicePrintBinding((long)context.Items["AuthenticatedUserNo"]!, null))] : [])),
                request?.Copies ?? 1);
        });
        // Any unmatched request that does not look like a file path is answered with index.html,
        // letting the browser app handle its own routes; paths with a file extension are not
        // caught by this fallback.
        app.MapFallbackToFile("index.html");
        // Run starts the host, including the hosted services, and blocks until shutdown, when they
        // get the 10-second stop budget set above.
        app.Run();
    }
}
