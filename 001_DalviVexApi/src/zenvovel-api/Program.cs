using System.Collections.Concurrent;
using DalviVex.Api;
using DalviVex.Api.Contracts;
using DalviVex.Api.Data;
using DalviVex.Api.Services;
using DalviVex.Api.Zatca;
using Microsoft.AspNetCore.DataProtection;

internal partial class Program
{
    private static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.AddServerHeader = false;
            options.Limits.MaxRequestBodySize = 5 * 1024 * 1024;
            options.Limits.MaxRequestBufferSize = 256 * 1024;
            options.Limits.MaxConcurrentConnections = 64;
            options.Limits.MaxConcurrentUpgradedConnections = 16;
            options.Limits.MinRequestBodyDataRate =
                new Microsoft.AspNetCore.Server.Kestrel.Core.MinDataRate(bytesPerSecond: 128, gracePeriod: TimeSpan.FromSeconds(30));
            options.Limits.MinResponseDataRate =
                new Microsoft.AspNetCore.Server.Kestrel.Core.MinDataRate(bytesPerSecond: 128, gracePeriod: TimeSpan.FromSeconds(30));
            options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(15);
            options.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(30);
        });
        builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(options =>
        {
            options.MultipartBodyLengthLimit = SystemUpdateRouteSecurity.MaximumMultipartBodyBytes;
            options.ValueCountLimit = 16;
            options.ValueLengthLimit = 16 * 1024;
            options.MultipartHeadersCountLimit = 24;
            options.MultipartHeadersLengthLimit = 8 * 1024;
        });
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole();
        builder.Services.Configure<HostOptions>(options =>
        {
            options.ShutdownTimeout = TimeSpan.FromSeconds(10);
        });
        builder.Services.AddScoped<IOracleSalesGateway, OracleSalesGateway>();
        builder.Services.AddSingleton<AccountSessionStore>();
        builder.Services.AddSingleton<AccountSecurityHttp>();
        builder.Services.AddScoped<AccountRecoveryService>();
        builder.Services.AddScoped<HeldSalesService>();
        builder.Services.AddScoped<RestaurantKitchenSettingsService>();
        builder.Services.AddScoped<PharmacyService>();
        builder.Services.AddHostedService<HeldSalesExpiryWorker>();
        builder.Services.AddSingleton<PdfA3InvoiceService>();
        builder.Services.AddSingleton<InvoicePdfService>();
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
        builder.Services.AddSingleton<WhatsAppWakeSignal>();
        builder.Services.AddHostedService<WhatsAppSchemaBootstrap>();
        builder.Services.AddSingleton<WhatsAppOperationNotifier>();
        builder.Services.AddHostedService<WhatsAppOperationWorker>();
        builder.Services.AddHttpClient("WhatsAppGateway", client => client.Timeout = TimeSpan.FromSeconds(12));
        if (!builder.Configuration.GetValue<bool>("LocalPreview"))
        {
            builder.Services.AddHostedService<WhatsAppDispatcher>();
        }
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
        builder.Services.AddSingleton<ZatcaDatabaseVault>();
        builder.Services.AddSingleton<DatabaseBackupService>();
        builder.Services.AddSingleton<GoogleDriveBackupService>();
        builder.Services.AddHttpClient("GoogleDriveBackup", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
        });
        // Durable Google token protection must survive hosted-worker and host
        // restarts. Unlike antiforgery keys, losing these keys would force the
        // administrator to reconnect Drive and is not an acceptable recovery path.
        var dataProtection = builder.Services.AddDataProtection()
            .SetApplicationName("PRITEZO-ERP-GoogleDrive-Backup")
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(AppContext.BaseDirectory, "App_Data", "BackupKeys")));
        if (OperatingSystem.IsWindows())
        {
            dataProtection.ProtectKeysWithDpapi();
        }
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
        builder.Services.AddHttpClient<IPlatformPaymentClient, PlatformPaymentClient>();
        builder.Services.AddHttpClient<PlatformIntegrationService>()
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                MaxConnectionsPerServer = 4,
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                AllowAutoRedirect = false
            });
        builder.Services.AddHttpClient("SystemUpdates", client =>
            {
                client.Timeout = TimeSpan.FromSeconds(15);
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
        builder.Services.AddSingleton<SystemUpdateDiscoveryService>();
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
        builder.Services.AddSingleton<DatabaseMigrationService>();
        builder.Services.AddSingleton<CatalogTransferDatabase>();
        builder.Services.AddSingleton<ItemCleanupDatabase>();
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
        builder.Services.AddHttpClient("ZATCA", client => client.Timeout = TimeSpan.FromSeconds(20));
        if (!builder.Configuration.GetValue<bool>("LocalPreview"))
        {
            builder.Services.AddHostedService<ZatcaWorker>();
        }
        builder.Services.AddHostedService<ZatcaNavigationBootstrap>();
        builder.Services.AddHostedService<DatabaseBackupNavigationBootstrap>();
        builder.Services.AddHostedService<OptionalSalesScreensBootstrap>();
        builder.Services.AddHostedService<SalonNavigationBootstrap>();
        builder.Services.AddHostedService<AutoPartsNavigationBootstrap>();
        builder.Services.AddHostedService<PharmacyNavigationBootstrap>();
        builder.Services.AddHostedService<WhatsAppCampaignBootstrap>();
        builder.Services.AddHostedService<ControlNavigationBootstrap>();
        builder.Services.AddHostedService<PurchaseCostBootstrap>();
        builder.Services.AddProblemDetails();
        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            options.SerializerOptions.MaxDepth = 64;
            options.SerializerOptions.ReferenceHandler =
                System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles;
        });

        builder.Services.AddCors(options =>
        {
            options.AddPolicy("Flutter", policy => policy
                .WithOrigins("http://localhost:5080", "http://127.0.0.1:5080", "http://localhost:7056")
                .AllowAnyHeader()
                .AllowAnyMethod()
                .AllowCredentials());
        });

        var app = builder.Build();
        // The ERP application owns the database lifecycle. During process startup,
        // ensure the live additive column exists before any request can query it;
        // no manual SQL is required for an application upgrade.
        await app.Services.GetRequiredService<DatabaseMigrationService>().MigrateAsync();
        var documentSaveLocks = new ConcurrentDictionary<string, SemaphoreSlim>();
        var handlers = new EndpointHandlers();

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

        app.UseCors();
        app.UseDefaultFiles();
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
                context.Response.Headers.CacheControl = "no-store, no-cache, max-age=0";
                context.Response.Headers["X-Content-Type-Options"] = "nosniff";
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsJsonAsync(SystemUpdateRouteSecurity.InvalidBrowserOriginProblem);
                return;
            }
            await next();
        });
        app.UseStaticFiles();

        app.MapPost("/api/auth/recovery/request", SessionApiRoutes.RecoveryRequest);
        app.MapPost("/api/auth/recovery/status", SessionApiRoutes.RecoveryStatus);
        app.MapPost("/api/auth/recovery/reset", SessionApiRoutes.RecoveryReset);
        // First-run is deliberately scoped to the earliest activation window and is
        // unavailable after an administrator exists or after the operator defers it.
        app.MapGet("/api/auth/first-run/status", SessionApiRoutes.FirstRunStatus);
        app.MapPost("/api/auth/first-run/setup", SessionApiRoutes.ConfigureFirstRun);
        app.MapPost("/api/auth/first-run/skip", SessionApiRoutes.SkipFirstRun);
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
            if (!(passwordSetup || recoveryRegistration))
            {
                await next();
                return;
            }

            try
            {
                var gateway = context.RequestServices.GetRequiredService<IOracleSalesGateway>();
                // Background schema repair shares enterprise command gates with
                // first-run reads. Keep bootstrapping admission command-scoped so a
                // recovery of a failed sequence cannot time out the login status path.
                await DatabaseOperationGate.RunInDatabaseBootstrapAsync(
                    context.RequestAborted,
                    async operationCancellation =>
                    {
                        await gateway.EnsureNotificationsSchemaAsync(operationCancellation);
                        await gateway.EnsureAccessControlSchemaAsync(operationCancellation);
                    });
            }
            catch
            {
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

            var buffer = new MemoryStream(4096);
            var originalBody = context.Response.Body;
            context.Response.Body = buffer;
            await next();
            buffer.Position = 0;
            await buffer.CopyToAsync(originalBody);
        });
        app.Use(SessionApiRoutes.AuthenticatedHttp);
        app.MapGet("/api/auth/session", SessionApiRoutes.CurrentSession);
        app.MapPost("/api/auth/session/activity", SessionApiRoutes.RenewSession);
        app.MapGet("/api/system/database-migrations/status", SessionApiRoutes.MigrationStatus);
        app.MapPost("/api/auth/logout", SessionApiRoutes.Logout);
        app.MapPost("/api/auth/download-ticket", SessionApiRoutes.CreateDownloadTicket);

        app.MapGet("/api/sales/held", HeldOperationalSaleRoutes.ListHelds);
        app.MapPut("/api/sales/held/{id:guid}", HeldOperationalSaleRoutes.SaveHeld);
        app.MapDelete("/api/sales/held/{id:guid}", HeldOperationalSaleRoutes.DeleteHeld);

        app.MapGet("/api/restaurant/tables", HeldOperationalSaleRoutes.ListTables);
        app.MapPost("/api/restaurant/tables/{tableNo:int}", HeldOperationalSaleRoutes.OpenTable);
        app.MapDelete("/api/restaurant/tables/{tableNo:int}/{id:guid}", HeldOperationalSaleRoutes.CloseEmptyTable);
        // An occupied table may be edited by its cashier or, with the finite
        // display-management grant, by the branch kitchen/display terminal.
        app.MapPut("/api/restaurant/tables/{tableNo:int}/{id:guid}", HeldOperationalSaleRoutes.SaveTable);
        app.MapPost("/api/restaurant/tables/{tableNo:int}/{id:guid}/cancel", HeldOperationalSaleRoutes.CancelTableOrder);
        app.MapGet("/api/restaurant/kitchen-settings", HeldOperationalSaleRoutes.Get);
        app.MapPut("/api/restaurant/kitchen-settings", HeldOperationalSaleRoutes.Save);

        app.MapGet("/health", SystemUpdateRoutes.Health);

        app.MapGet("/api/platform/status", SystemUpdateRoutes.Status);
        // Manager-only patch service. The endpoint deliberately calls the restart
        // dispatcher only after the user explicitly requests an installation.
        app.MapGet("/api/system/updates/status", SystemUpdateRoutes.Discover);
        app.MapGet("/api/system/updates/install-status", SystemUpdateRoutes.Current);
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
        app.MapGet("/api/platform/support/conversations/{id:long}/messages", SystemUpdateRoutes.SupportMessages);
        app.MapPost("/api/platform/support/conversations/{id:long}/messages", SystemUpdateRoutes.SendSupportMessage);
        // Unsigned bootstrapper only: it downloads a release whose real executable is Authenticode-verified before launch.
        app.MapGet("/api/local-print-agent/download", SystemUpdateRoutes.PrintAgentDownload);

        app.MapGet("/api/whatsapp-campaign/recipients", LoginRoutes.WhatsAppPreview);
        app.MapGet("/api/whatsapp-campaign/setup", LoginRoutes.WhatsAppSetup);
        app.MapPost("/api/whatsapp-campaign/attachment", LoginRoutes.UploadWhatsAppAttachment);
        app.MapPost("/api/whatsapp-campaign/send", LoginRoutes.SendWhatsAppCampaign);

        app.MapPost("/api/auth/login", LoginRoutes.Login);
        app.MapGet("/api/catalog", LoginRoutes.Catalog);
        app.MapGet("/api/pharmacy/items", LoginRoutes.PharmacyItems);
        app.MapPost("/api/pharmacy/items", LoginRoutes.PharmacySaveItem);
        // Dispensing lookup is intentionally not an item-administration action:
        // a cashier may scan a medication barcode without becoming able to edit
        // regulatory master data. The handler still exposes only sale fields.
        app.MapGet("/api/pharmacy/resolve", LoginRoutes.PharmacyResolve);
        app.MapGet("/api/pharmacy/packages", LoginRoutes.PharmacyPackages);
        app.MapPost("/api/pharmacy/packages/receive", LoginRoutes.PharmacyReceive);
        app.MapGet("/api/pharmacy/rsd/outbox", LoginRoutes.PharmacyOutbox);
        app.MapGet("/api/pharmacy/rsd/settings", LoginRoutes.PharmacySettings);
        app.MapPost("/api/pharmacy/rsd/settings", LoginRoutes.PharmacySaveSettings);
        app.MapGet("/api/sales/network-methods", LoginRoutes.NetworkPaymentMethods);
        app.MapGet("/api/navigation", (long checkpointNo, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            platform.AuthorizeEndpointAsync(checkpointNo, false, "AccessMenu", utilityAction: true, endpointCode: "POST /api/erp/navigation/access", ct)
                .ContinueWith(access => access.Result.IsAllowed ? svc.GetNavigationAsync(checkpointNo, access.Result.Delegation!, ct) : Task.FromResult<IResult>(access.Result.Failure!), ct)
                .Unwrap());

        app.MapGet("/api/salon/technicians", (long checkpointNo, bool? activeOnly, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SalonTechniciansAsync(checkpointNo, activeOnly, ct));
        app.MapPost("/api/salon/technicians", (SalonTechnicianSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeSalon(platform, request.CheckpointNo, true, ct, () => svc.SaveSalonTechnicianAsync(request)));
        app.MapDelete("/api/salon/technicians/{id:long}", (long id, long checkpointNo, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeSalon(platform, checkpointNo, true, ct, () => svc.DeleteSalonTechnicianAsync(id)));
        app.MapGet("/api/salon/tasks", (long checkpointNo, long? technicianNo, string? status, DateTime? fromDate, DateTime? toDate, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SalonTasksAsync(checkpointNo, technicianNo, status, fromDate, toDate, ct));
        app.MapPost("/api/salon/tasks/{id:long}/status", (long id, SalonTaskStatusRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeSalon(platform, request.CheckpointNo, false, ct, () =>
                svc.UpdateSalonTaskStatusAsync(id, request.Status, request.TimerMinutes, request.ExpectedUpdatedAt,
                request.Date, request.ExpectedUpdatedAt is not null, request.CheckpointNo)));
        app.MapGet("/api/salon/reports/technicians", (long checkpointNo, DateTime fromDate, DateTime toDate, long? technicianNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SalonTechnicianReportAsync(checkpointNo, fromDate, toDate, technicianNo, ct));
        app.MapGet("/api/salon/reports/technicians/export.{format}", (string format, long checkpointNo, DateTime fromDate, DateTime toDate, long? technicianNo, IOracleSalesGateway svc, TabularExportService export, CancellationToken ct) =>
            export.SalonTechnicianParticipationAsync(checkpointNo, fromDate, toDate, technicianNo, format, ct));
        app.MapGet("/api/salon/sales/{saleNo:long}/technicians/{technicianNo:long}/ticket.pdf", (long saleNo, long technicianNo, long checkpointNo, IOracleSalesGateway svc, TabularExportService export, CancellationToken ct) =>
            export.SalonSaleTicketAsync(checkpointNo, saleNo, technicianNo, ct));

        app.MapGet("/api/dashboard", (long checkpointNo, DateTime fromDate, DateTime toDate, long? userNo, long? customerNo, DashboardService svc, CancellationToken ct) =>
            svc.GetAsync(checkpointNo, fromDate, toDate, userNo, customerNo, ct));

        app.MapGet("/api/documents/navigation", (long checkpointNo, string kind, long? referenceNo, string direction, DocumentNavigationService svc, CancellationToken ct) =>
            svc.GetAsync(checkpointNo, kind, referenceNo, direction, ct));

        app.MapPost("/api/dashboard/monthly-target", (
            MonthlyTargetRequest request,
            DashboardService svc,
            PlatformIntegrationService platform,
            CancellationToken ct) =>
            AuthorizeDashboardTargetAsync(
                platform,
                request.CheckpointNo,
                ct,
                () => svc.SaveMonthlyTargetAsync(request)));

        app.MapGet("/api/control/{formName}", (string formName, long checkpointNo, DateTime fromDate, DateTime toDate, long? userNo, long? customerNo, long? accountNo, string? documentKind, ControlCenterService svc, CancellationToken ct) =>
            svc.GetRowsAsync(formName, checkpointNo, fromDate, toDate, userNo, customerNo, accountNo, documentKind, ct));
        app.MapGet("/api/control/setup", (long checkpointNo, ControlCenterService svc, CancellationToken ct) => svc.SetupAsync(checkpointNo, ct));
        app.MapGet("/api/control/{formName}/export.{format}", (string formName, string format, long checkpointNo, DateTime fromDate, DateTime toDate, long? userNo, long? customerNo, long? accountNo, string? documentKind, ControlCenterService control, TabularExportService export, CancellationToken ct) =>
            export.ControlAsync(formName, checkpointNo, fromDate, toDate, userNo, customerNo, accountNo, documentKind, format, control, ct));

        app.MapGet("/api/erp/parties/setup", (long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.PartiesSetupAsync(checkpointNo, ct));
        app.MapGet("/api/erp/parties", (long checkpointNo, int kind, string? statuses, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.PartiesAsync(checkpointNo, kind, statuses, ct));
        app.MapPost("/api/erp/parties", (HttpContext context, PartySaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, request.Kind == 1 ? "Suppliers" : "Customers", true, ct, () => svc.SavePartyAsync(request, ct)));
        app.MapDelete("/api/erp/parties/{partyNo:long}", (HttpContext context, long partyNo, long userNo, int kind, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, userNo, kind == 1 ? "Suppliers" : "Customers",
                false, ct, () => svc.DeletePartyAsync(userNo, partyNo, kind, ct)));
        app.MapGet("/api/erp/party-balances/setup", (long checkpointNo, int kind, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.PartyBalancesSetupAsync(checkpointNo, kind, ct));
        app.MapGet("/api/erp/party-balances", (long checkpointNo, int kind, string? statuses,
            long? partyNo, long? userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.PartyBalancesAsync(checkpointNo, kind, statuses, partyNo, userNo, ct));
        app.MapGet("/api/erp/party-balances/export.{format}", handlers.ExportPartyBalancesAsync);

        app.MapGet("/api/erp/master/{formName}", handlers.ListSimpleMasterAsync);
        app.MapPost("/api/erp/master/{formName}", handlers.SaveSimpleMasterAsync);
        app.MapDelete("/api/erp/master/{formName}/{no:long}", handlers.DeleteSimpleMasterAsync);
        app.MapGet("/api/erp/system/company", handlers.GetCompanySettingsAsync);
        app.MapPost("/api/erp/system/company", handlers.SaveCompanySettingsAsync);
        app.MapGet("/api/erp/system/vat-operations", handlers.GetVatOperationsAsync);
        app.MapPost("/api/erp/system/vat-operations", handlers.SaveVatOperationsAsync);
        app.MapGet("/api/erp/system/vat-settings", handlers.GetVatSettingsAsync);
        app.MapPost("/api/erp/system/vat-settings", handlers.SaveVatSettingsAsync);
        app.MapPost("/api/erp/system/zatca/support/login", handlers.ZatcaSupportLoginAsync);
        app.MapPost("/api/erp/system/zatca/support/logout", handlers.ZatcaSupportLogoutAsync);
        app.MapPost("/api/erp/system/zatca/support/access-request", handlers.RequestZatcaPlatformAccessAsync);
        app.MapGet("/api/erp/system/zatca/support/access-status", handlers.GetZatcaPlatformAccessStatusAsync);
        app.MapGet("/api/erp/system/zatca-sending", handlers.GetZatcaSendingSettingsAsync);
        app.MapPost("/api/erp/system/zatca-sending", handlers.SaveZatcaSendingSettingsAsync);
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
        app.MapGet("/api/erp/system/zatca-invoices", handlers.GetZatcaInvoiceMonitorAsync);
        app.MapPost("/api/erp/system/zatca-invoices/{invoiceNo:long}/repair", handlers.RepairZatcaInvoiceAsync);
        app.MapPost("/api/erp/system/zatca-invoices/{invoiceNo:long}/retry", handlers.RetryZatcaInvoiceAsync);
        app.MapPost("/api/erp/system/zatca-invoices/{invoiceNo:long}/pause", handlers.PauseZatcaInvoiceAsync);
        app.MapPost("/api/erp/system/zatca-invoices/{invoiceNo:long}/resume", handlers.ResumeZatcaInvoiceAsync);
        app.MapGet("/api/erp/system/zatca-invoices/{invoiceNo:long}/attempts", handlers.GetZatcaInvoiceAttemptsAsync);
        app.MapPost("/api/erp/system/zatca-invoices/batch", handlers.RunZatcaInvoiceBatchAsync);
        app.MapGet("/api/erp/system/database-backups", handlers.ListBackupsAsync);
        app.MapGet("/api/erp/system/report-storage", handlers.GetReportStorageStatusAsync);
        app.MapPost("/api/erp/system/report-storage/cleanup", async (long checkpointNo, DatabaseBackupService backups, ReportStorageCleanupService cleanup, CancellationToken ct) =>
        {
            await backups.EnsureOwnerAsync(checkpointNo, ct);
            return await cleanup.CleanupAsync(ct);
        });
        app.MapGet("/api/erp/system/database-backups/settings", async (long checkpointNo, DatabaseBackupService backups, CancellationToken ct) =>
        {
            await backups.EnsureOwnerAsync(checkpointNo, ct);
            return backups.LoadSettings();
        });
        app.MapPut("/api/erp/system/database-backups/settings", (DatabaseBackupSettings request, DatabaseBackupService backups, CancellationToken ct) =>
            backups.SaveSettingsAsync(request, ct));
        app.MapGet("/api/erp/system/database-backups/google-drive", (
            HttpContext context,
            long checkpointNo,
            DatabaseBackupService backups,
            GoogleDriveBackupService drive,
            CancellationToken ct) => AuthorizeBackupRestoreAsync(backups, context, checkpointNo, ct,
                () => drive.GetSettingsAsync(checkpointNo, ct)));
        app.MapPost("/api/erp/system/database-backups/google-drive/connect", (
            HttpContext context,
            GoogleDriveConnectRequest request,
            DatabaseBackupService backups,
            GoogleDriveBackupService drive,
            CancellationToken ct) => AuthorizeBackupRestoreAsync(backups, context, request.UserNo, ct,
                () => drive.CreateConnectionUrlAsync(request, context, ct)));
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
            long checkpointNo,
            DatabaseBackupService backups,
            GoogleDriveBackupService drive,
            CancellationToken ct) => AuthorizeBackupRestoreAsync(backups, context, checkpointNo, ct,
                () => drive.ListRemoteFilesAsync(checkpointNo, context, ct)));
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
        app.MapPost("/api/erp/system/database-backups", (DatabaseBackupRequest request, DatabaseBackupService backups, CancellationToken ct) =>
            backups.CreateAsync(request, ct));
        app.MapPost("/api/erp/system/database-backups/restore-request", (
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
                return await backups.RequestRestoreAsync(userNo, file.FileName, upload, ct);
            });
        })
            .DisableAntiforgery();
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
                return await backups.RestoreAsync(userNo, form["requestCode"].ToString(), form["unlockCode"].ToString(), file.FileName, upload, ct);
            });
        })
            .DisableAntiforgery();
        app.MapPost("/api/erp/system/database-backups/rescue/inspect", (
            PostgreSqlRescueDirectoryRequest request,
            DatabaseBackupService backups,
            CancellationToken ct) => backups.InspectRescueDirectoryAsync(request.UserNo, request.Directory, ct));
        app.MapPost("/api/erp/system/database-backups/rescue/create", (
            PostgreSqlRescueDirectoryRequest request,
            DatabaseBackupService backups,
            CancellationToken ct) => backups.CreateRescueBackupAsync(request.UserNo, request.Directory, request.Fingerprint ?? string.Empty, ct));
        app.MapGet("/api/erp/system/database-backups/{fileName}", async (string fileName, long checkpointNo, DatabaseBackupService backups, CancellationToken ct) =>
        {
            await backups.EnsureOwnerAsync(checkpointNo, ct);
            return Results.File(backups.ResolveDownload(fileName), "application/octet-stream", fileName);
        });
        app.MapGet("/api/erp/system/invoice-report", (IOracleSalesGateway svc, CancellationToken ct) => svc.GetInvoiceReportSettingsAsync(ct));
        app.MapGet("/api/erp/jewelry-sale/options", (JewelrySaleOptionsService svc, CancellationToken ct) => svc.GetAsync(ct));
        app.MapPost("/api/erp/jewelry-sale/options", (JewelrySaleOptionsSaveRequest request, JewelrySaleOptionsService svc, CancellationToken ct) =>
            svc.SaveAsync(request, ct));
        app.MapGet("/api/erp/jewelry-sale/invoice-layout", (JewelryInvoiceLayoutService svc, CancellationToken ct) => svc.GetAsync(ct));
        app.MapPost("/api/erp/jewelry-sale/invoice-layout", (JewelryInvoiceLayoutSaveRequest request, JewelryInvoiceLayoutService svc, CancellationToken ct) =>
            svc.SaveAsync(request, ct));
        app.MapGet("/api/erp/system/invoice-report/options", (IOracleSalesGateway svc, CancellationToken ct) => svc.GetInvoiceReportOptionsAsync(ct));
        app.MapPost("/api/erp/system/invoice-report", (HttpContext context, InvoiceReportSettingsSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, "InvoiceReport", true, ct,
                () => svc.SaveInvoiceReportSettingsAsync(request, ct)));
        app.MapGet("/api/erp/system/zatca-errors", (string? language, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetZatcaErrorCatalogAsync(language, ct));
        app.MapGet("/api/erp/system/company/logo", (IOracleSalesGateway svc, CancellationToken ct) => svc.GetCompanyLogoAsync(ct));
        app.MapPost("/api/erp/system/company/logo", (HttpRequest request, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SaveCompanyLogoAsync(request, ct));
        app.MapGet("/api/erp/system/invoice-watermark", (IOracleSalesGateway svc, CancellationToken ct) => svc.GetInvoiceWatermarkAsync(ct));
        app.MapPost("/api/erp/system/invoice-watermark", (HttpRequest request, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SaveInvoiceWatermarkAsync(request, ct)).DisableAntiforgery();
        app.MapDelete("/api/erp/system/invoice-watermark", (IOracleSalesGateway svc, CancellationToken ct) => svc.DeleteInvoiceWatermarkAsync(ct));

        app.MapGet("/api/erp/users", (long checkpointNo, string? statuses, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.UsersAsync(checkpointNo, statuses, ct));
        // Expose only the user form's small filter catalog. Opening the user
        // editor must not require the administrator to have broad branch or
        // cashier-register administration permissions first.
        app.MapGet("/api/erp/users/setup", (long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.UserAdministrationSetupAsync(checkpointNo, ct));
        app.MapPost("/api/erp/users", (HttpContext context, UserAdminSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizePrivilegedErp(platform, context, request.UserNo, "Users", ct, () => svc.SaveUserAsync(request, ct)));
        app.MapPost("/api/erp/users/change-password", (PasswordChangeRequest request, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.ChangePasswordAsync(request, ct));
        app.MapGet("/api/erp/users/{userNo:long}/permissions", (long userNo, long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetUserPermissionsAsync(userNo, checkpointNo, ct));
        app.MapPost("/api/erp/users/{userNo:long}/permissions", (HttpContext context, long userNo, UserPermissionsSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizePrivilegedErp(platform, context, request.UserNo, "UserPermissions", ct, () => svc.SaveUserPermissionsAsync(userNo, request)));
        app.MapGet("/api/erp/sales-rep-groups", (long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) => svc.GetSalesRepGroupsAsync(checkpointNo, ct));
        app.MapPost("/api/erp/sales-rep-groups", (HttpContext context, SalesRepGroupsSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizePrivilegedErp(platform, context, request.UserNo, "SalesRepGroups", ct, () => svc.SaveSalesRepGroupsAsync(request, ct)));

        ReportEndpoints.MapReports(app);

        RegisterEndpoints.MapRegisters(app);

        PurchaseEndpoints.MapPurchases(app);
        app.MapGet("/api/tax-expenses/{documentNo:long}/export.{format}", (long documentNo, string format, long checkpointNo, IOracleSalesGateway svc, TabularExportService export, CancellationToken ct) =>
            export.DirectTaxExpenseDocumentAsync(checkpointNo, documentNo, format, svc, ct));
        app.MapGet("/api/purchases/search", (long checkpointNo, long? userNo, DateTime? fromDate, DateTime? toDate, string? q, int? status, int? payment, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetPurchasesAsync(checkpointNo, userNo, fromDate, toDate, q, status, payment, ct));
        app.MapGet("/api/purchases/search/export.{format}", (string format, long checkpointNo, long? userNo, DateTime? fromDate, DateTime? toDate, string? q, int? status, int? payment, IOracleSalesGateway svc, TabularExportService export, CancellationToken ct) =>
            export.PurchasesAsync(checkpointNo, userNo, fromDate, toDate, q, status, payment, format, svc, ct));
        app.MapPost("/api/purchases/{purchaseNo:long}/generate-pdf", (long purchaseNo, bool? includeItemBarcode, InvoicePdfService pdf, IOracleSalesGateway svc, CancellationToken ct) =>
            pdf.GeneratePurchaseAsync(purchaseNo, includeItemBarcode, svc, ct));
        app.MapGet("/api/purchases/{purchaseNo:long}/invoice.pdf", (long purchaseNo, InvoicePdfService pdf, CancellationToken ct) =>
            pdf.DownloadPurchaseAsync(purchaseNo, ct));
        app.MapGet("/api/purchases/source/{purchaseNo:long}", (long purchaseNo, long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetPurchaseReturnSourceAsync(purchaseNo, checkpointNo, ct));
        app.MapGet("/api/purchases/returns/item", (long checkpointNo, long supplierNo, long referenceNo, long warehouseNo, string? barcode, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetPurchaseReturnItemAsync(checkpointNo, supplierNo, referenceNo, warehouseNo, barcode, ct));
        app.MapPost("/api/purchases/returns", (PurchaseReturnRequest request, IOracleSalesGateway svc, InvoicePdfService pdf, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizePurchaseMutationAsync(platform, request, false, ct, () => svc.CreatePurchaseReturnAsync(request)));
        app.MapGet("/api/purchases/returns/search", (long checkpointNo, long? userNo, DateTime? fromDate, DateTime? toDate, string? q, int? status, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetPurchaseReturnsAsync(checkpointNo, userNo, fromDate, toDate, q, status, ct));
        app.MapGet("/api/purchases/returns/{returnNo:long}", (long returnNo, long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetPurchaseReturnDetailAsync(returnNo, checkpointNo, ct));
        app.MapPut("/api/purchases/returns/{returnNo:long}", (long returnNo, PurchaseReturnRequest request, IOracleSalesGateway svc, InvoicePdfService pdf, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizePurchaseMutationAsync(platform, request, true, ct, () => svc.UpdatePurchaseReturnAsync(returnNo, request)));
        app.MapPut("/api/purchases/returns/{returnNo:long}/status", (long returnNo, PurchaseStatusRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizePurchaseMutationAuthorizationAsync(platform, request.Authorization, ct,
                () => svc.UpdatePurchaseReturnStatusAsync(returnNo, request.Status, request.ExpectedUpdatedAt)));
        app.MapDelete("/api/purchases/returns/{returnNo:long}", (long returnNo, long checkpointNo, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizePurchaseAccessAsync(platform, checkpointNo, true, ct, () => svc.DeletePurchaseReturnAsync(returnNo)));
        app.MapPost("/api/purchases/returns/{returnNo:long}/generate-pdf", (long returnNo, InvoicePdfService pdf, CancellationToken ct) =>
            pdf.GeneratePurchaseReturnAsync(returnNo, ct));
        app.MapGet("/api/purchases/returns/{returnNo:long}/invoice.pdf", (long returnNo, InvoicePdfService pdf, CancellationToken ct) =>
            pdf.DownloadPurchaseReturnAsync(returnNo, ct));
        app.MapGet("/api/erp/items/setup", (long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) => svc.GetInventoryFormSetupAsync(checkpointNo, 6, ct));
        app.MapGet("/api/auto-parts/setup", (long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.AutoPartsSetupAsync(checkpointNo, ct));
        app.MapPost("/api/auto-parts/lookups", (HttpContext context, AutoPartsLookupSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, "AutoParts", true, ct, () => svc.SaveAutoPartsLookupAsync(request, ct)));
        app.MapDelete("/api/auto-parts/lookups/{kind}/{no:long}", (HttpContext context, string kind, long no, long userNo, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, userNo, "AutoParts", false, ct,
                () => svc.DeleteAutoPartsLookupAsync(userNo, kind, no, ct)));
        app.MapGet("/api/auto-parts/items/{itemNo:long}", (long itemNo, long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetAutoPartsItemDetailAsync(checkpointNo, itemNo, ct));
        app.MapPost("/api/auto-parts/items", (HttpContext context, AutoPartsItemSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, "AutoParts", true, ct, () => svc.SaveAutoPartItemAsync(request)));
        app.MapGet("/api/auto-parts/catalog", (long checkpointNo, string? query, long? brandNo, long? vehicleType,
            long? modelNo, long? year, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetAutoPartsCatalogAsync(checkpointNo, query, brandNo, vehicleType, modelNo, year, ct));
        app.MapGet("/api/erp/items", (long checkpointNo, string? statuses, IOracleSalesGateway svc, CancellationToken ct) => svc.GetInventoryFormRowsAsync(checkpointNo, 6, statuses, ct));
        app.MapPost("/api/erp/items", (ItemAdminSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeItemAsync(platform, request, true, ct, () => svc.SaveItemAsync(request)));
        app.MapGet("/api/erp/items/{itemNo:long}/image", (long itemNo, IOracleSalesGateway svc, HttpResponse response, CancellationToken ct) =>
            svc.DownloadItemImageAsync(itemNo, response, ct));
        app.MapPost("/api/erp/items/{itemNo:long}/image", (long itemNo, long checkpointNo, HttpRequest request, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SaveItemImageAsync(itemNo, checkpointNo, request, ct)).DisableAntiforgery();
        app.MapDelete("/api/erp/items/{itemNo:long}/image", (long itemNo, long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.DeleteItemImageAsync(itemNo, checkpointNo, ct));
        app.MapGet("/api/erp/items/import/template.xlsx", (string? language, TabularExportService export) =>
            export.ItemImportTemplateAsync(language));
        app.MapPost("/api/erp/items/import", (HttpRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeItemImportAsync(platform, request, ct, () => svc.ImportItemsExcelAsync(request)))
            .DisableAntiforgery();
        // Bulk price updates enter through a strict endpoint; this CRUD update
        // command deliberately has no free-form sale-price or item-balance write.
        app.MapPut("/api/erp/items/{itemNo:long}/sale-prices", (long itemNo, ItemSalePriceUpdateRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeItemSalePriceUpdateAsync(platform, request, ct, () => svc.UpdateItemSalePricesAsync(itemNo, request)));
        app.MapDelete("/api/erp/items/{itemNo:long}", (long itemNo, long checkpointNo, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeItemAsync(platform, new PlatformRequest(checkpointNo, null, []), false, ct, () => svc.DeleteItemAsync(itemNo)));
        app.MapGet("/api/erp/inventory/{formName}", (string formName, long checkpointNo, string? statuses, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.InventoryReferenceRowsAsync(formName, checkpointNo, statuses, ct));
        app.MapPost("/api/erp/inventory/{formName}", SaveInventoryReference);
        app.MapDelete("/api/erp/inventory/{formName}/{no:long}", DeleteInventoryReference);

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
        app.MapPost("/api/erp/stock-orders/{kind}", PostStockOrder);
        app.MapGet("/api/erp/stock-orders/{kind}/search", SearchStockOrders);
        app.MapGet("/api/erp/stock-orders/{kind}/{documentNo:long}", GetStockOrder);
        app.MapPost("/api/erp/warehouse-transfers", PostWarehouseTransfer);
        app.MapGet("/api/erp/warehouse-transfers/search", SearchWarehouseTransfers);
        app.MapGet("/api/erp/warehouse-transfers/{documentNo:long}", GetWarehouseTransfer);
        app.MapGet("/api/erp/warehouse-transfers/{documentNo:long}/document.pdf", GetWarehouseTransferDocument);
        app.MapPost("/api/erp/warehouse-transfers/{documentNo:long}/generate-pdf", GenerateWarehouseTransferDocument);
        app.MapPost("/api/erp/warehouse-transfers/{documentNo:long}/whatsapp", QueueWarehouseTransferWhatsApp);
        app.MapPost("/api/erp/stock-counts", PostStockCount);
        app.MapPut("/api/erp/stock-counts/{countNo:long}", UpdateStockCount);
        app.MapGet("/api/erp/stock-counts/search", SearchStockCounts);
        app.MapGet("/api/erp/stock-counts/{countNo:long}", GetStockCountReport);
        app.MapGet("/api/erp/stock-counts/pending", GetPendingStockCount);
        app.MapPost("/api/erp/stock-counts/approve", ApproveStockBalance);
        app.MapGet("/api/erp/stock-counts/{countNo:long}/export.{format}", ExportStockCountReport);
        app.MapGet("/api/erp/stock-counts/pending/export.{format}", (string format, long checkpointNo, long supervisorNo, string language, IOracleSalesGateway svc, TabularExportService export, CancellationToken ct) =>
            export.PendingStockCountsAsync(checkpointNo, supervisorNo, format, language, svc, ct));
        app.MapPost("/api/erp/opening-inventory", (HttpContext context, OpeningInventoryRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizePrivilegedErp(platform, context, request.UserNo, "OpeningInventory", ct, () => svc.SaveOpeningInventoryAsync(request)));
        app.MapPost("/api/erp/barcode-labels", (BarcodeLabelRequest request, BarcodeLabelPdfService labels, CancellationToken ct) =>
            labels.CreateAsync(request, ct));
        app.MapGet("/api/erp/barcode-labels/printers", (BarcodeLabelPdfService labels, CancellationToken ct) =>
            labels.GetPrintersAsync(ct));
        app.MapGet("/api/erp/barcode-labels/{fileName}", (string fileName, BarcodeLabelPdfService labels) => labels.Download(fileName));
        app.MapPost("/api/sales/device-service", (DeviceServiceRequest request, DeviceServiceLabelService labels, CancellationToken ct) =>
            labels.CreateAsync(request, ct));
        app.MapGet("/api/sales/device-service/labels/{fileName}", (string fileName, DeviceServiceLabelService labels) => labels.Download(fileName));
        app.MapGet("/api/customers/{customerNo:long}/balance", (long customerNo, long checkpointNo, decimal totalPayment, decimal paidAmount, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetCustomerBalanceAsync(customerNo, checkpointNo, totalPayment, paidAmount, ct));
        app.MapPost("/api/sales", async (
            SaleDraftRequest request,
            IOracleSalesGateway svc,
            ZatcaWakeSignal zatcaWakeSignal,
            ZatcaRepository zatcaRepository,
            ZatcaDocumentBuilder zatcaDocuments,
            ZatcaProductionSubmissionService zatcaProduction,
            WhatsAppOperationNotifier whatsAppWake,
            PlatformIntegrationService platform,
            CancellationToken ct) =>
        {
            var platformAccess = await platform.AuthorizeOperationMutationAsync(new PlatformDocumentRequest(
                request.CheckpointNo,
                request.UserNo,
                request.Access,
                new PlatformFinancialIntent(
                    request.SeedRequested == true
                        || request.Items.Any(item => item.BatchNo is not null && item.ExpiryDate is null)
                        || request.CustomerNo is not > 0
                        || Math.Abs(request.PaidAmount) > 0),
                SaleMutationEndpointCode(request)), ct);
            if (!platformAccess.IsAllowed) return platformAccess.Failure!;
            ApprovalReferences.ValidateQuote(request.SourceQuoteNo, request.QuoteNo);
            JewelryMetalAccounting.Validate(request.JewelryMetalLines ?? []);
            if ((request.SeedRequested == true || request.Items.Any(item => item.BatchNo is not null && item.ExpiryDate is null) || request.CustomerNo is not > 0 || Math.Abs(request.PaidAmount) > 0) && (request.Approval is null || request.Authorization is null))
                return Results.Problem(statusCode: StatusCodes.Status409Conflict, title: "Sales authorization required", detail: "Backdated/back-seeded sales, an expiring stock allocation, a non-cash sale and generic cash-register sale payments require concrete current approval and mutation scope.");
            var offerResult = ShoppingOfferRules.Validate(request.Offers ?? [], request.Items);
            if (offerResult is not null)
                return Results.Json(new { Message = "Invalid shopping offer legs", Detail = offerResult.Error }, statusCode: StatusCodes.Status400BadRequest);
            // ZATCA is an outbound compliance enhancement, never a POS write
            // prerequisite. Resolve the invoice status first so missing/partial
            // ZATCA data remains visible without invalidating cash or card sales.
            var document = await zatcaDocuments.ResolveSaleAsync(request.CheckpointNo, null, false, ct);
            var zatcaStatus = document.Outcome == ZatcaDocumentOutcome.ZatcaPending ? "Pending" : "Skipped";

            // Prepare local network metadata outside the update transaction; this
            // adapter performs only outbound HTTPS when something is staged. The
            // fiscal path is selected before the POS transaction begins, exactly once.
            var productionSubmission = await zatcaProduction.PrepareAsync(document, ct);
            if (productionSubmission.Outcome == ZatcaOutboundOutcome.RetryableFailure)
            {
                return Results.Json(new
                {
                    Message = "Fiscal transmission is temporarily unavailable",
                    Detail = productionSubmission.Detail
                }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }

            // The checkout bridge is deliberately independent of chart posting:
            // an opening-only fiscal organization still receives exact settings.
            var internalCredential = await zatcaRepository
                .ReadActiveInternalEndpointCredentialAsync(request.CheckpointNo, ct);

            var response = await svc.SaveSaleAsync(request with
            {
                ZatcaStatus = zatcaStatus,
                ZatcaProductionPackage = productionSubmission.Outcome == ZatcaOutboundOutcome.Staged
                    ? productionSubmission.SerializedPackage : null,
                ZatcaProductionMaxAttempts = productionSubmission.Outcome == ZatcaOutboundOutcome.Staged
                    ? productionSubmission.MaxAttempts : null,
                InternalPosCredential = internalCredential,
                // PlatformIntegrationService owns final activation/grace. Suppress
                // the legacy gateway's raw trial guard and fail closed on a missing
                // activation, invalid period or exhausted expiration grace.
                TrialEndsAt = null,
                PlatformDecisionRequired = true,
                ValidationContext = SaleInventoryValidationContext.VerifiedSeed }, ct);
            if (response is SaleSaveResponse { Success: true })
            {
                whatsAppWake.NotifyNaturalOperations("Sale", "Insert");
                zatcaWakeSignal.Signal();
            }
            return Results.Ok(response);
        });
        app.MapGet("/api/sales/{saleNo:long}/details", (long saleNo, long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetSaleDetailsAsync(saleNo, checkpointNo, ct));
        app.MapGet("/api/tailoring/customers/{customerNo:long}/people", (long customerNo, long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.TailoringPeopleAsync(customerNo, checkpointNo, ct));
        app.MapPost("/api/tailoring/people", (TailoringPersonSaveRequest request, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SaveTailoringPersonAsync(request, ct));
        app.MapGet("/api/tailoring/fields", (long checkpointNo, bool? activeOnly, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.TailoringFieldsAsync(checkpointNo, activeOnly, ct));
        app.MapPost("/api/tailoring/fields", (TailoringFieldSaveRequest request, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SaveTailoringFieldAsync(request, ct));
        app.MapGet("/api/returns/source/{saleNo:long}", (long saleNo, long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetReturnSourceAsync(saleNo, checkpointNo, ct));
        app.MapPost("/api/returns", (SaleReturnRequest request, IOracleSalesGateway svc, ZatcaWakeSignal wakeSignal, WhatsAppOperationNotifier whatsAppNotifier, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeOperationMutationAsync(platform, request.Access, null, SaleReturnMutationEndpointCode(),
                ct, () => svc.SaveSaleReturnAsync(request),
                response => whatsAppNotifier.NotifyNaturalOperations("Sale return", "Insert")));
        app.MapPost("/api/reservations", (ReservationDraftRequest request, IOracleSalesGateway svc, ReservationPdfService documents, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeOperationMutationAsync(platform, request.Access, request.FinancialIntent,
                request.ReservationNo is > 0 ? "PUT /api/reservations/{reservationNo}" : "POST /api/reservations",
                ct, () => svc.SaveReservationAsync(request, documents)));
        app.MapGet("/api/reservations/search", (long checkpointNo, string? q, string? statuses, DateTime? fromDate, DateTime? toDate, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetReservationsAsync(checkpointNo, q, statuses, fromDate, toDate, ct));
        app.MapDelete("/api/reservations/{reservationNo:long}", (long reservationNo, long checkpointNo, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeOperationDeleteAsync(platform, new PlatformDocumentRequest(checkpointNo, null, []),
                $"DELETE /api/reservations/{reservationNo}", ct, () => svc.DeleteReservationAsync(reservationNo)));
        app.MapGet("/api/reservations/{reservationNo:long}", (long reservationNo, long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetReservationDetailAsync(reservationNo, checkpointNo, ct));
        app.MapPut("/api/reservations/{reservationNo:long}", (long reservationNo, ReservationDraftRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeOperationMutationAsync(platform, request.Access, request.FinancialIntent,
                $"PUT /api/reservations/{reservationNo}", ct, () => svc.UpdateReservationAsync(reservationNo, request)));
        app.MapGet("/api/reservations/{reservationNo:long}/document.pdf", (long reservationNo, ReservationPdfService documents) =>
            documents.DownloadAsync(reservationNo));
        app.MapPost("/api/reservations/{reservationNo:long}/generate-pdf", (long reservationNo, long? checkpointNo, ReservationPdfService documents, IOracleSalesGateway svc, CancellationToken ct) =>
            EnsureDocumentCheckpointAsync(documents, svc, checkpointNo, "reservation", reservationNo, () =>
                documents.GenerateAsync("erp/system/company", reservationNo, ct)));
        app.MapPost("/api/reservations/{reservationNo:long}/whatsapp", (long reservationNo, long? checkpointNo, ReservationPdfService documents, IOracleSalesGateway svc, CancellationToken ct) =>
            EnsureDocumentCheckpointAsync(documents, svc, checkpointNo, "reservation", reservationNo, () =>
                documents.SendWhatsAppAsync("erp/system/company", reservationNo, ct)));
        app.MapGet("/api/receipts/setup", (long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetReceiptSetupAsync(checkpointNo, ct));
        app.MapPost("/api/receipts", (ReceiptRequest request, IOracleSalesGateway svc, ReceiptPdfService documents, WhatsAppOperationNotifier whatsAppNotifier, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeOperationMutationAsync(platform, request.Access, null, "POST /api/receipts",
                ct, () => svc.SaveReceiptAsync(request, documents),
                response => whatsAppNotifier.NotifyNaturalOperations("Receipt voucher", "Insert")));
        app.MapGet("/api/receipts/{receiptNo:long}/document.pdf", (long receiptNo, ReceiptPdfService documents) => documents.Download(receiptNo));
        app.MapPost("/api/receipts/{receiptNo:long}/generate-pdf", (long receiptNo, ReceiptPdfService documents, CancellationToken ct) => documents.GenerateAsync(receiptNo, ct));
        app.MapGet("/api/accounting/vouchers/setup", (long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetVoucherSetupAsync(checkpointNo, ct));
        app.MapGet("/api/accounting/accounts", (long checkpointNo, string? q, int kind, bool activeOnly, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.AccountsAsync(checkpointNo, q, kind, activeOnly, ct));
        app.MapGet("/api/accounting/vouchers/account-roots", (long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetVoucherAccountRootsAsync(checkpointNo, ct));
        app.MapGet("/api/accounting/vouchers/account-root-options", (long checkpointNo, string scope, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetVoucherAccountRootOptionsAsync(checkpointNo, scope, ct));
        app.MapPut("/api/accounting/vouchers/account-roots", (VoucherAccountRootRequest request, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.SaveVoucherAccountRootsAsync(request, ct));
        app.MapGet("/api/accounting/vouchers", (long checkpointNo, string? q, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetAccountingVouchersAsync(checkpointNo, q, ct));
        app.MapGet("/api/accounting/vouchers/{voucherNo:long}/document.pdf",
            (long voucherNo, long checkpointNo, IOracleSalesGateway svc, ReceiptPdfService documents, CancellationToken ct) =>
            documents.DownloadAccountingVoucherAsync("erp/system/company", voucherNo, checkpointNo, svc, ct));
        app.MapPost("/api/accounting/vouchers/{voucherNo:long}/prepare-pdf",
            (long voucherNo, long checkpointNo, IOracleSalesGateway svc, ReceiptPdfService documents, CancellationToken ct) =>
            documents.PrepareAccountingVoucherPdfAsync(voucherNo, checkpointNo, svc, ct));
        app.MapPost("/api/accounting/vouchers/{voucherNo:long}/whatsapp",
            (long voucherNo, long checkpointNo, IOracleSalesGateway svc, ReceiptPdfService documents, AccountStatementWhatsAppService whatsApp, CancellationToken ct) =>
            whatsApp.SendVoucherPdfAsync(checkpointNo, svc, documents, voucherNo, ct));
        app.MapPost("/api/accounting/vouchers", (HttpContext context, AccountingVoucherRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, request.VoucherNo > 0 ? "AccountingVouchers" : "IncomingPayment",
                true, ct, () => svc.SaveAccountingVoucherAsync(request)));
        app.MapPut("/api/accounting/vouchers/{voucherNo:long}", (HttpContext context, long voucherNo, AccountingVoucherRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, request.VoucherNo > 0 ? "AccountingVouchers" : "IncomingPayment",
                true, ct, () => svc.UpdateAccountingVoucherAsync(voucherNo, request)));
        app.MapDelete("/api/accounting/vouchers/{voucherNo:long}", (HttpContext context, long voucherNo, long userNo, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, userNo, "IncomingPayment",
                false, ct, () => svc.DeleteAccountingVoucherAsync(userNo, voucherNo, ct)));
        app.MapGet("/api/reports/vouchers", (long checkpointNo, DateTime fromDate, DateTime toDate, int? kind, long? userNo, long? bankAccountNo, long? partyNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetReceiptAccountingReportAsync(checkpointNo, fromDate, toDate, kind, userNo, bankAccountNo, partyNo, ct));
        app.MapGet("/api/reports/tax-declaration", (long checkpointNo, DateTime fromDate, DateTime toDate, long? accountNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetTaxDeclarationAsync(checkpointNo, fromDate, toDate, accountNo, ct));
        app.MapGet("/api/reports/unbalanced-journals", (long checkpointNo, DateTime? fromDate, DateTime? toDate, long? userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetUnbalancedJournalReportAsync(checkpointNo, fromDate, toDate, userNo, ct));
        app.MapGet("/api/reports/agent-movement", (long checkpointNo, DateTime fromDate, DateTime toDate, long? jobNo, long? partyNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetAgentMovementAsync(checkpointNo, fromDate, toDate, jobNo, partyNo, ct));
        app.MapGet("/api/reports/agent-period", (long checkpointNo, DateTime fromDate, DateTime toDate, long? agentNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetAgentPeriodStatementAsync(checkpointNo, fromDate, toDate, agentNo, ct));
        app.MapGet("/api/reports/operations/{kind}/export.{format}", (string kind, string format, long checkpointNo, DateTime fromDate, DateTime toDate, int? jobKind, long? agentNo, long? jobNo, long? partyNo, IOracleSalesGateway svc, TabularExportService export, CancellationToken ct) =>
            export.OperationalReportAsync(checkpointNo, kind, format, fromDate, toDate, jobKind, agentNo, jobNo, partyNo, svc, ct));
        app.MapGet("/api/accounting/journals", (long checkpointNo, long? journalRefNo, long? referenceNo, long? entryNo, DateTime? fromDate, DateTime? toDate, string? search, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetJournalEntriesAsync(checkpointNo, journalRefNo, referenceNo, entryNo, fromDate, toDate, search, ct));
        app.MapGet("/api/accounting/journals/setup", (long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetAccountingVoucherSetupAsync(checkpointNo, ct));
        app.MapGet("/api/accounting/journals/accounts", (long checkpointNo, string? q, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.JournalAccountsAsync(checkpointNo, q, ct));
        app.MapGet("/api/accounting/journals/{entryNo:long}", (long entryNo, long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetJournalEntryAsync(entryNo, checkpointNo, ct));
        app.MapGet("/api/accounting/invoices/{invoiceNo:long}/journals", (long invoiceNo, long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetInvoiceJournalEntriesAsync(invoiceNo, checkpointNo, ct));
        app.MapPost("/api/accounting/journals", (HttpContext context, JournalEntrySaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, "JournalVouchers", true, ct, () => svc.SaveJournalEntryAsync(request)));
        app.MapPut("/api/accounting/journals/{entryNo:long}", (HttpContext context, long entryNo, JournalEntrySaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, "JournalVouchers", true, ct, () => svc.UpdateJournalEntryAsync(entryNo, request)));
        app.MapDelete("/api/accounting/journals/{entryNo:long}", (HttpContext context, long entryNo, long checkpointNo, long? userNo, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, new PlatformRequest(checkpointNo, userNo, []), "JournalVouchers", false, ct,
                () => svc.DeleteJournalEntryAsync(entryNo, userNo)));
        app.MapGet("/api/accounting/journals/{entryNo:long}/print.pdf", (long entryNo, long checkpointNo, IOracleSalesGateway svc, TabularExportService documents, CancellationToken ct) =>
            documents.DownloadJournalEntryAsync(checkpointNo, entryNo, svc, ct));
        app.MapGet("/api/accounting/account-tree", (long checkpointNo, string scope, long? parentNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.AccountTreeAsync(checkpointNo, scope, parentNo, ct));
        app.MapPost("/api/accounting/account-tree", (HttpContext context, AccountTreeSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, request.ParentNo is null ? "AccountTree" : "Accounts", request.AccountNo is null, ct,
                () => svc.SaveAccountTreeNodeAsync(request)));
        app.MapPut("/api/accounting/account-tree/{accountNo:long}", (HttpContext context, long accountNo, AccountTreeSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, "Accounts", true, ct, () => svc.SaveAccountTreeNodeAsync(request with { AccountNo = accountNo })));
        app.MapDelete("/api/accounting/account-tree/{accountNo:long}", (HttpContext context, long accountNo, long userNo, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, userNo, "Accounts", false, ct,
                () => svc.DeleteAccountTreeNodeAsync(accountNo)));
        app.MapGet("/api/accounting/account-tree/print.pdf", (long checkpointNo, IOracleSalesGateway svc, TabularExportService documents, CancellationToken ct) =>
            documents.AccountTreeAsync(checkpointNo, svc, ct));
        app.MapGet("/api/accounting/reports/{formName}/setup", (string formName, long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.AccountingReportSetupAsync(formName, checkpointNo, ct));
        app.MapGet("/api/accounting/reports/{formName}/accounts", (string formName, long checkpointNo, string? q, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.AccountingReportAccountsAsync(formName, checkpointNo, q, ct));
        app.MapGet("/api/accounting/account-statement", (long checkpointNo, long accountNo, DateTime fromDate, DateTime toDate, long? currencyNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetAccountStatementAsync(checkpointNo, accountNo, fromDate, toDate, currencyNo, ct));
        app.MapGet("/api/accounting/account-statement/whatsapp-recipient", (long checkpointNo, long accountNo, DateTime fromDate, DateTime toDate, long? currencyNo, IOracleSalesGateway svc, AccountStatementWhatsAppService whatsApp, CancellationToken ct) =>
            whatsApp.GetRecipientAsync(svc, checkpointNo, accountNo, fromDate, toDate, currencyNo, ct));
        app.MapPost("/api/accounting/account-statement/whatsapp", (AccountStatementWhatsAppRequest request, IOracleSalesGateway svc, AccountStatementWhatsAppService whatsApp, TabularExportService export, IConfiguration configuration, CancellationToken ct) =>
            whatsApp.SendAsync(svc, export, configuration, request, ct));
        app.MapGet("/api/accounting/trial-balance", (long checkpointNo, DateTime fromDate, DateTime toDate, long? accountNo, long? currencyNo, int? level, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetTrialBalanceAsync(checkpointNo, fromDate, toDate, accountNo, currencyNo, level, ct));
        app.MapGet("/api/accounting/profit-loss", (long checkpointNo, DateTime fromDate, DateTime toDate, long? currencyNo, int? level, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetProfitAndLossAsync(checkpointNo, fromDate, toDate, currencyNo, level, ct));
        app.MapGet("/api/accounting/balance-sheet", (long checkpointNo, string type, DateTime fromDate, DateTime toDate, long? currencyNo, int? level, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetBalanceSheetAsync(checkpointNo, type, fromDate, toDate, currencyNo, level, ct));
        app.MapGet("/api/accounting/cash-movement", (long checkpointNo, DateTime fromDate, DateTime toDate, long? accountNo, long? userNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetCashMovementAsync(checkpointNo, fromDate, toDate, accountNo, userNo, ct));
        app.MapGet("/api/accounting/reports/{kind}/export.{format}", (string kind, string format, long checkpointNo, DateTime fromDate, DateTime toDate, long? accountNo, long? currencyNo, long? userNo, int? level, long? bankAccountNo, long? partyNo, string? balanceType, string? section, string? loginFolio, string? logoutFolio, IOracleSalesGateway svc, TabularExportService export, CashMovementPdfService cashMovementPdf, CancellationToken ct) =>
            export.AccountingReportAsync(checkpointNo, kind, format, fromDate, toDate, accountNo, currencyNo, userNo, level, bankAccountNo, partyNo, balanceType, section, loginFolio, logoutFolio, svc, cashMovementPdf, ct));
        app.MapPost("/api/accounting/cash-movement/whatsapp", (CashMovementWhatsAppRequest request, IOracleSalesGateway svc, AccountStatementWhatsAppService whatsApp, CashMovementPdfService documents, IConfiguration configuration, CancellationToken ct) =>
            whatsApp.SendCashMovementAsync(svc, documents, configuration, request, ct));

        app.MapGet("/api/agent-closing", (long checkpointNo, long? reportNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetAgentClosingAsync(checkpointNo, reportNo, ct));
        app.MapGet("/api/agent-closing/{closingNo:long}", (long closingNo, long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetAgentClosingDetailAsync(closingNo, checkpointNo, ct));
        app.MapGet("/api/agent-closing/{closingNo:long}/report.pdf",
            (long closingNo, long checkpointNo, string language, IOracleSalesGateway svc, AgentClosingPdfService documents, CancellationToken ct) =>
            documents.DownloadAsync(checkpointNo, svc, language, closingNo, ct));
        app.MapPost("/api/agent-closing/{closingNo:long}/whatsapp",
            (long closingNo, long checkpointNo, IOracleSalesGateway svc, AgentClosingPdfService documents, IConfiguration configuration, CancellationToken ct) =>
            documents.SendWhatsAppAsync(checkpointNo, svc, closingNo, configuration, ct));
        app.MapPost("/api/agent-closing/close", (AgentClosingRequest request, IOracleSalesGateway svc, AgentClosingPdfService documents, IConfiguration configuration, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeOperationMutationAsync(platform, request.Access, null, "POST /api/agent-closing/close",
                ct, () => svc.CloseAgentFinancialPeriodAsync(request, documents, configuration)));

        app.MapGet("/api/quotes", (long checkpointNo, string? q, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetQuotesAsync(checkpointNo, q, ct));
        app.MapGet("/api/quotes/{quoteNo:long}", (long quoteNo, long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetQuoteDetailAsync(quoteNo, checkpointNo, ct));
        app.MapPost("/api/quotes", (QuoteDraftRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeOperationMutationAsync(platform, request.Access, null,
                request.QuoteNo is > 0 ? "PUT /api/quotes/{quoteNo}" : "POST /api/quotes",
                ct, () => svc.SaveQuoteAsync(request)));
        app.MapGet("/api/quotes/{quoteNo:long}/report.pdf", (long quoteNo, long checkpointNo, QuotePdfService pdf, CancellationToken ct) =>
            pdf.GenerateAsync(quoteNo, checkpointNo, ct));
        app.MapPost("/api/quotes/{quoteNo:long}/print", (long quoteNo, long checkpointNo, CashierPrintRequest? request, QuotePdfService quotePdf, InvoicePdfService invoicePdf, CancellationToken ct) =>
            quotePdf.PrintAsync(quoteNo, checkpointNo, invoicePdf, request, ct));
        app.MapPost("/api/quotes/{quoteNo:long}/send-whatsapp", (long quoteNo, long checkpointNo, QuotePdfService pdf, IOracleSalesGateway svc, CancellationToken ct) =>
            pdf.SendWhatsAppAsync(quoteNo, checkpointNo, svc, ct));
        app.MapGet("/api/sales/search", (long checkpointNo, string? q, DateTime? fromDate, DateTime? toDate, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetSalesAsync(checkpointNo, q, fromDate, toDate, ct));
        app.MapGet("/api/sales/last", (long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) => svc.GetLastSaleAsync(checkpointNo, ct));
        app.MapGet("/api/sales/insights/product", (long checkpointNo, long itemNo, string filter, long? customerNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetProductSalesInsightAsync(checkpointNo, itemNo, filter, customerNo, ct));
        app.MapGet("/api/sales/barcode/resolve", (long checkpointNo, string barcode, bool sold, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.ResolveRegisteredBarcodeAsync(checkpointNo, barcode, sold, ct));
        app.MapGet("/api/erp/system/scale-barcode", (IOracleSalesGateway svc, CancellationToken ct) => svc.GetScaleBarcodeSettingsAsync(ct));
        app.MapPost("/api/erp/system/scale-barcode", (HttpContext context, ScaleBarcodeSettingsSaveRequest request, IOracleSalesGateway svc, PlatformIntegrationService platform, CancellationToken ct) =>
            AuthorizeErp(platform, context, request.UserNo, "ScaleBarcode", true, ct, () => svc.SaveScaleBarcodeSettingsAsync(request)));
        app.MapGet("/api/sales/insights/customer/{customerNo:long}", (long customerNo, long checkpointNo, IOracleSalesGateway svc, CancellationToken ct) =>
            svc.GetCustomerPurchaseInsightAsync(customerNo, checkpointNo, ct));
        app.MapGet("/api/sales/{saleNo:long}/invoice.pdf", (long saleNo, InvoicePdfService pdf, CancellationToken ct) => pdf.DownloadAsync(saleNo, ct));
        app.MapGet("/api/sales/{saleNo:long}/print-copy.pdf", (long saleNo, HttpRequest request, InvoicePdfService pdf, CancellationToken ct) =>
            pdf.DownloadCashierPrintCopyAsync(saleNo, HasInvoiceReprintConfirmation(request), ct));
        app.MapPost("/api/sales/{saleNo:long}/print-copy", (long saleNo, InvoicePdfService pdf, CancellationToken ct) =>
            pdf.RecordPrintCopyAttemptAsync(saleNo, ct));
        app.MapGet("/api/sales/{saleNo:long}/invoice-status", (long saleNo, InvoicePdfService pdf) =>
            pdf.GetArtifactStatus(saleNo));
        app.MapGet("/api/sales/{saleNo:long}/invoice.xml", (long saleNo, PdfA3InvoiceService pdfA3, CancellationToken ct) => pdfA3.DownloadAsync(saleNo, ct));
        app.MapPost("/api/sales/{saleNo:long}/generate-pdf", (long saleNo, InvoicePdfService invoicePdf, CancellationToken ct) =>
            invoicePdf.GenerateSaleAsync(saleNo, ct));
        app.MapPost("/api/sales/{saleNo:long}/invoice.pdf", (long saleNo, InvoicePdfService invoicePdf, CancellationToken ct) =>
            invoicePdf.DownloadOrGenerateSaleAsync(saleNo, ct));
        app.MapPost("/api/sales/{saleNo:long}/invoice-print", (long saleNo, CashierPrintRequest? request, InvoicePdfService pdf, CancellationToken ct) =>
            pdf.PrintAsync(saleNo, request, ct));
        app.MapPost("/api/sales/{saleNo:long}/resend-whatsapp", (long saleNo, long checkpointNo, InvoicePdfService pdf, IOracleSalesGateway svc, CancellationToken ct) =>
            pdf.ResendSaleWhatsAppAsync(saleNo, checkpointNo, svc, ct));
        app.MapGet("/api/sales/cashier/printers", (BarcodeLabelPdfService labels, CancellationToken ct) => labels.GetCompactPrintersAsync(ct));
        app.MapGet("/api/printing/server-printers", (BarcodeLabelPdfService labels, CancellationToken ct) =>
            labels.GetServerPrintersAsync(ct));
        app.MapPost("/api/printing/kitchen-ticket", (System.Text.Json.JsonElement request, IHttpClientFactory http, CancellationToken ct) =>
            KitchenTicketPrinter.PrintAsync(request, http, ct));
        app.MapGet("/api/sales/{saleNo:long}/cashier.pdf", (long saleNo, HttpRequest request, InvoicePdfService pdf, ZatcaWakeSignal wake, CancellationToken ct) =>
            pdf.DownloadCashierAsync(saleNo, HasReplacementConfirmation(request), ct, wake));
        app.MapGet("/api/sales/{saleNo:long}/cashier-data", async (long saleNo, HttpRequest request, InvoicePdfService pdf, PlatformIntegrationService platform, IOracleSalesGateway gateway, ZatcaWakeSignal wake, CancellationToken ct) =>
        {
            var summary = await AuthorizeReceiptInvoiceAccessAsync(gateway, platform, saleNo,
                "cashier receipt data", PlatformDeliveryIntent.CashierPrint, ct);
            if (summary.Failure is { } denied) return denied;
            var transaction = await pdf.GetCashierTransactionAsync(saleNo,
                HasReplacementConfirmation(request), ct, wake);
            return CloseOpenedTransaction(transaction, () => Results.Ok(transaction.Payload!));
        });
        app.MapGet("/api/sales/{saleNo:long}/cashier-raw", async (long saleNo, InvoicePdfService pdf, PlatformIntegrationService platform, IOracleSalesGateway gateway, IHttpClientFactory http, ZatcaWakeSignal wake, CancellationToken ct) =>
        {
            var summary = await AuthorizeReceiptInvoiceAccessAsync(gateway, platform, saleNo,
                "raw cashier", PlatformDeliveryIntent.CashierPrint, ct);
            if (summary.Failure is { } denied) return denied;
            var allowed = await gateway.GetCompactRawCashierBackfillAllowedAsync(http.CreateClient("ZATCA"), ct);
            var transaction = await pdf.GetCashierRawTransactionAsync(saleNo, ct, wake, allowed);
            return CloseOpenedTransaction(transaction, () => Results.Ok(transaction.Payload!));
        });
        // User-confirmed replacement remains a server-side administrative
        // artifact action. Normal reuse is read-only; do not dispatch Code 39,
        // which old thermals may fail silently through OpenPOSPrintPDF().
        app.MapPost("/api/sales/{saleNo:long}/cashier-print", (long saleNo, CashierPrintRequest? request, InvoicePdfService pdf, PlatformIntegrationService platform, IOracleSalesGateway gateway, IHttpClientFactory http, ZatcaWakeSignal wake, CancellationToken ct) =>
            pdf.PrintCashierAsync(saleNo, HasReplacementConfirmation(HasCashierPrintConfirmation(request)), ct, wake,
                async keyNo =>
                {
                    // A server-path failure must not close or transition before,
                    // during or after the single remote print attempt.
                    var summary = await AuthorizeReceiptInvoiceAccessAsync(gateway, platform,
                        keyNo, "cashier artifact", PlatformDeliveryIntent.CashierPrint, ct);
                    if (summary.Failure is { } denied) return (denied, (IReadOnlyList<InvoicePrintCandidate>)[]);
                    var candidates = (await gateway.GetInvoicePrintCandidatesAsync(keyNo, ct))
                        .Select(candidate => new InvoicePrintCandidate(candidate.Id, candidate.PrinterName,
                            summary.Delegation is null
                                ? candidate.Binding
                                : candidate.Binding with
                                {
                                    UserNo = summary.Delegation.Identity.UserNo,
                                    TriggeredBy = summary.Delegation.Identity.UserName
                                }))
                        .ToList();
                    return (null, (IReadOnlyList<InvoicePrintCandidate>)candidates);
                },
                () => gateway.AllowsCompactRawBackfillAsync(http.CreateClient("ZATCA"), ct),
                ingestingReceipt: null,
                consumedRawAttempt: (keyNo, operationBy, culture, requestId, platformDecisionRequired, ct) =>
                    gateway.RecordConsumedInvoicePrintAttemptAsync(keyNo, operationBy, culture, requestId,
                        platformDecisionRequired, ct)));
        app.MapFallbackToFile("index.html");
        app.Run();
    }
}
