using DalviVex.Api.Contracts;
using DalviVex.Api.Data;

public static class LoginRoutes
{
    public static async Task<IResult> Login(
        LoginRequest request,
        IOracleSalesGateway gateway,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.UserName) || string.IsNullOrEmpty(request.Password))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["credentials"] = new[] { "User name and password are required." }
            });
        }

        var result = await gateway.AuthenticateAsync(request.UserName, request.Password, cancellationToken);
        return result is null ? Results.Unauthorized() : Results.Ok(result);
    }

    public static async Task<IResult> Catalog(
        long userNo,
        IOracleSalesGateway gateway,
        CancellationToken cancellationToken)
    {
        var result = await gateway.GetCatalogAsync(userNo, cancellationToken);
        return Results.Ok(result);
    }

    public static async Task<IResult> PharmacyItems(long userNo, string? query, PharmacyService pharmacy, CancellationToken ct)
        => Results.Ok(await pharmacy.Items(userNo, query, ct));

    public static async Task<IResult> PharmacySaveItem(PharmacyItemSave request, PharmacyService pharmacy, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "inventory.items");
        return Results.Ok(await pharmacy.SaveItem(request, ct));
    }

    public static async Task<IResult> PharmacyResolve(long userNo, string scan, PharmacyService pharmacy, CancellationToken ct)
        => Results.Ok(await pharmacy.Resolve(userNo, scan, ct));

    public static async Task<IResult> PharmacyPackages(long userNo, string? query, PharmacyService pharmacy, CancellationToken ct)
        => Results.Ok(await pharmacy.Packages(userNo, query, ct));

    public static async Task<IResult> PharmacyReceive(PharmacyPackageReceive request, PharmacyService pharmacy, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "purchases.invoice");
        return Results.Ok(await pharmacy.Receive(request, ct));
    }

    public static async Task<IResult> PharmacyOutbox(long userNo, PharmacyService pharmacy, CancellationToken ct)
        => Results.Ok(await pharmacy.Outbox(userNo, ct));

    public static async Task<IResult> PharmacySettings(long userNo, long warehouseNo, PharmacyService pharmacy, CancellationToken ct)
        => Results.Ok(await pharmacy.Settings(userNo, warehouseNo, ct));

    public static async Task<IResult> PharmacySaveSettings(PharmacySettingsSave request, PharmacyService pharmacy, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "admin.settings");
        return Results.Ok(await pharmacy.SaveSettings(request, ct));
    }

    public static async Task<IResult> NetworkPaymentMethods(
        IOracleSalesGateway gateway,
        CancellationToken cancellationToken)
    {
        var result = await gateway.GetNetworkPaymentMethodsAsync(cancellationToken);
        return Results.Ok(result);
    }

    public static async Task<IResult> WhatsAppPreview(long userNo, string? segment, string? query, long? regionNo, long? selectedUserNo, DateTime? from, DateTime? to, WhatsAppCampaignService service, CancellationToken ct)
        => Results.Ok(await service.PreviewAsync(userNo, segment ?? "all", query, regionNo, selectedUserNo, from, to, ct));

    public static async Task<IResult> WhatsAppSetup(long userNo, WhatsAppCampaignService service, CancellationToken ct)
        => Results.Ok(await service.GetSetupAsync(userNo, ct));

    public static async Task<IResult> UploadWhatsAppAttachment(long userNo, IFormFile attachment, WhatsAppCampaignService service, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "whatsapp.automation");
        var path = await service.SaveAttachmentAsync(userNo, attachment, ct);
        return Results.Ok(new { path, fileName = attachment.FileName, size = attachment.Length });
    }

    public static async Task<IResult> SendWhatsAppCampaign(WhatsAppCampaignRequest request, WhatsAppCampaignService service, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "whatsapp.automation");
        return Results.Ok(await service.SendAsync(request, ct));
    }
}



public static class SessionApiRoutes
{
    public static async Task<IResult> FirstRunStatus(HttpContext context, AccountSessionStore sessions, CancellationToken ct)
        => Program.IsLocalRequest(context) ? Results.Ok(await sessions.GetFirstRunStatusAsync(ct)) : Results.StatusCode(StatusCodes.Status403Forbidden);

    public static async Task<IResult> ConfigureFirstRun(FirstRunSetupRequest request, HttpContext context, AccountSessionStore sessions, CancellationToken ct)
    {
        if (!Program.IsLocalRequest(context)) return Results.StatusCode(StatusCodes.Status403Forbidden);
        await sessions.ConfigureFirstRunAsync(request.UserName, request.DisplayName, request.Password, request.BusinessActivity, ct);
        return Results.Ok(new { success = true });
    }

    public static async Task<IResult> SkipFirstRun(HttpContext context, AccountSessionStore sessions, CancellationToken ct)
    {
        if (!Program.IsLocalRequest(context)) return Results.StatusCode(StatusCodes.Status403Forbidden);
        await sessions.SkipFirstRunAsync(ct);
        return Results.Ok(new { success = true, userName = "1", password = "1357" });
    }

    public static Task AuthenticatedHttp(HttpContext context, RequestDelegate next)
        => context.RequestServices.GetRequiredService<AccountSecurityHttp>().Invoke(context, next);

    public static async Task EnforceSubscriptionActivity(HttpContext context, Func<Task> next)
    {
        var path = context.Request.Path;
        var activity = path.StartsWithSegments("/api/salon") || path.StartsWithSegments("/api/auto-parts") || path.StartsWithSegments("/api/pharmacy")
            ? (await context.RequestServices.GetRequiredService<IOracleSalesGateway>().GetInvoiceReportSettingsAsync(context.RequestAborted)).BusinessActivity
            : null;
        var operationalPath = path.StartsWithSegments("/api/salon") ? "salon"
            : path.StartsWithSegments("/api/auto-parts") ? "auto_parts"
            : path.StartsWithSegments("/api/pharmacy") ? "pharmacy"
            : null;
        if (operationalPath is not null && !string.Equals(activity, operationalPath, StringComparison.OrdinalIgnoreCase))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
        await next();
    }

    public static IResult CurrentSession(HttpContext context)
        => Results.Ok(new
        {
            userNo = (long)context.Items["AuthenticatedUserNo"]!
        });

    public static async Task<IResult> RenewSession(
        HttpContext context,
        AccountSessionStore sessions,
        CancellationToken ct)
    {
        var expiresAt = await sessions.RenewActiveSessionAsync(
            (string)context.Items["AuthenticatedToken"]!,
            ct);
        return expiresAt is { } until
            ? Results.Ok(new { expiresAt = until })
            : Results.Unauthorized();
    }

    public static IResult MigrationStatus(DatabaseMigrationService migrations)
        => Results.Ok(migrations.Status);

    public static async Task<IResult> Logout(
        HttpContext context,
        AccountSessionStore sessions)
    {
        await sessions.LogoutAsync(
            (string)context.Items["AuthenticatedToken"]!,
            default);
        return Results.NoContent();
    }

    public static IResult CreateDownloadTicket(
        DownloadTicketRequest request,
        HttpContext context,
        AccountSecurityHttp security)
        => Results.Ok(new
        {
            url = security.DownloadUrl(
                request.Path,
                (string)context.Items["AuthenticatedToken"]!)
        });


    public static async Task<IResult> RecoveryRequest(RecoveryClientRequest request, AccountRecoveryService service, CancellationToken ct)
    {
        var data = await service.Request(request, ct);
        return Results.Ok(data);
    }

    public static async Task<IResult> RecoveryStatus(RecoveryClientRequest request, AccountRecoveryService service, CancellationToken ct)
    {
        var data = await service.Status(request, ct);
        return Results.Ok(data);
    }

    public static async Task<IResult> RecoveryReset(RecoveryResetRequest request, AccountRecoveryService service, CancellationToken ct)
    {
        await service.Reset(request, ct);
        return Results.Ok(new { success = true });
    }
}

public static class HeldOperationalSaleRoutes
{
    public static async Task<IResult> ListHelds(long userNo, HeldSalesService service, CancellationToken ct)
        => Results.Ok(await service.List(userNo, ct));

    public static async Task<IResult> SaveHeld(Guid id, HoldSaleRequest request, HeldSalesService service, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "sales.hold");
        return Results.Ok(await service.Save(id, request, ct));
    }

    public static async Task<IResult> DeleteHeld(Guid id, long userNo, int revision, HeldSalesService service, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "sales.hold");
        await service.Delete(id, userNo, revision, ct);
        return Results.NoContent();
    }

    public static async Task<IResult> ListTables(long userNo, HeldSalesService service, CancellationToken ct)
        => Results.Ok(await service.ListTables(userNo, ct));

    public static async Task<IResult> OpenTable(int tableNo, long userNo, HeldSalesService service, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "sales.hold");
        return Results.Ok(await service.OpenTable(tableNo, userNo, ct));
    }

    public static async Task<IResult> CloseEmptyTable(int tableNo, Guid id, long userNo, int revision, HeldSalesService service, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "sales.hold");
        await service.CloseEmptyTable(id, tableNo, userNo, revision, ct);
        return Results.NoContent();
    }

    public static async Task<IResult> SaveTable(int tableNo, Guid id, HoldSaleRequest request, HeldSalesService service, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "sales.hold");
        return Results.Ok(await service.SaveTable(id, tableNo, request, ct));
    }

    public static async Task<IResult> CancelTableOrder(int tableNo, Guid id, CancelTableOrderRequest request, HeldSalesService service, CancellationToken ct)
    {
        var result = await service.CancelTableOrder(id, tableNo, request, ct);
        return Results.Ok(result);
    }

    public static async Task<IResult> Get(long userNo, string kind, RestaurantKitchenSettingsService service, CancellationToken ct)
    {
        var result = await service.Get(userNo, kind, ct);
        return Results.Ok(result);
    }

    public static async Task<IResult> Save(RestaurantKitchenSettingsRequest request, RestaurantKitchenSettingsService service, CancellationToken ct)
    {
        var result = await service.Save(request, ct);
        return Results.Ok(result);
    }
}

public static class SystemUpdateRoutes
{
    public static IResult Health()
        => Results.Ok(new { status = "ok", release = "v130-platform-integration", platformIntegration = true, subscriptionRenewalPolicy = true });

    public static async Task<IResult> Status(PlatformIntegrationService service, CancellationToken ct)
        => Results.Ok(await service.GetStatusAsync(ct));

    public static async Task<IResult> Discover(bool? force, string? installedVersion, SystemUpdateDiscoveryService service, CancellationToken ct)
        => Results.Ok(await service.GetForInstalledVersionAsync(installedVersion, force == true, ct));

    public static IResult Current(SystemUpdateInstallerService service)
        => Results.Ok(service.Status());

    public static IResult Install(HttpContext context, SystemUpdateInstallerService service)
    {
        var clientAddress = context.Connection.RemoteIpAddress;
        if (clientAddress is null || !System.Net.IPAddress.IsLoopback(clientAddress))
            return Results.Problem("يجب تثبيت محدّث PRITEZO المحلي على هذه النقطة؛ لا يمكن للنقطة الفرعية تحديث الجهاز الرئيسي.", statusCode: StatusCodes.Status409Conflict);
        return Results.Accepted(value: service.Start());
    }

    public static async Task<IResult> Activate(PlatformActivationRequest request, PlatformIntegrationService service, CancellationToken ct)
        => Results.Ok(await service.ActivateAsync(request, ct));

    public static async Task<IResult> RequestActivation(PlatformActivationRequestCreate request, PlatformIntegrationService service, CancellationToken ct)
        => Results.Ok(await service.RequestActivationAsync(request, ct));

    public static async Task<IResult> Refresh(PlatformIntegrationService service, CancellationToken ct)
        => Results.Ok(await service.RefreshAsync(ct));

    public static async Task<IResult> SubscriptionContext(PlatformIntegrationService service, CancellationToken ct)
        => Results.Ok(await service.GetSubscriptionContextAsync(ct));

    public static async Task<IResult> Packages(PlatformIntegrationService service, CancellationToken ct)
        => Results.Ok(await service.ListPackagesAsync(ct));

    public static async Task<IResult> AddOns(PlatformIntegrationService service, CancellationToken ct)
        => Results.Ok(await service.ListAddOnsAsync(ct));

    public static async Task<IResult> SubscriptionRequests(PlatformIntegrationService service, CancellationToken ct)
        => Results.Ok(await service.ListSubscriptionRequestsAsync(ct));

    public static async Task<IResult> CreateSubscriptionRequest(PlatformSubscriptionRequest request, PlatformIntegrationService service, CancellationToken ct)
        => Results.Ok(await service.CreateSubscriptionRequestAsync(request, ct));

    public static async Task<IResult> CreateSupportTicket(PlatformSupportRequest request, PlatformIntegrationService service, CancellationToken ct)
        => Results.Ok(await service.CreateSupportTicketAsync(request, ct));

    public static async Task<IResult> SupportConversations(PlatformIntegrationService service, CancellationToken ct)
        => Results.Ok(await service.ListSupportConversationsAsync(ct));

    public static async Task<IResult> SupportMessages(long id, PlatformIntegrationService service, CancellationToken ct)
        => Results.Ok(await service.ListSupportMessagesAsync(id, ct));

    public static async Task<IResult> SendSupportMessage(long id, PlatformSupportMessage request, PlatformIntegrationService service, CancellationToken ct)
    {
        await service.SendSupportMessageAsync(id, request, ct);
        return Results.Ok();
    }

    public static IResult PrintAgentDownload()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Downloads", "PRITEZO-Local-Print-Agent.zip");
        if (!File.Exists(path)) return Results.Problem("حزمة وكيل الطباعة غير موجودة في الخادم.", statusCode: StatusCodes.Status404NotFound);
        return Results.File(path, "application/zip", "PRITEZO-Local-Print-Agent.zip", enableRangeProcessing: true);
    }
}

internal partial class Program
{
    public static void Main(string[] args)
    {
        var unattended = args.Any(argument => string.Equals(argument, "--unattended", StringComparison.OrdinalIgnoreCase) || string.Equals(argument, "/unattended", StringComparison.OrdinalIgnoreCase));
        if (unattended) AppContext.SetSwitch("DalviVex.AutomationMode", true);
        string? CommandValue(string name)
        {
            for (var index = 0; index < args.Length; index++)
            {
                if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length)
                    return args[index + 1];
                var prefix = name + "=";
                if (args[index].StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return args[index][prefix.Length..];
            }
            return null;
        }
        var port = 5080;
        var portArgument = CommandValue("--port");
        if (portArgument is not null && int.TryParse(portArgument, out var parsedPort) && parsedPort is > 0 and <= 65535)
            port = parsedPort;
        var webRoot = CommandValue("--webroot");
        var options = new WebApplicationOptions
        {
            Args = args,
            WebRootPath = string.IsNullOrWhiteSpace(webRoot)
                ? null
                : Path.GetFullPath(webRoot.Trim().Trim('"'))
        };
        var builder = WebApplication.CreateBuilder(options);
        builder.WebHost.ConfigureKestrel(options =>
            options.Limits.MaxRequestBodySize = 2L * 1024 * 1024 * 1024);
        builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(options =>
            options.MultipartBodyLengthLimit = 2L * 1024 * 1024 * 1024);
        builder.Services.Configure<HostOptions>(options =>
        {
            options.ServicesStartConcurrently = true;
            options.ServicesStopConcurrently = true;
        });
        builder.Services.AddHttpClient<HttpFinanceAccountMappingClient>(client =>
        {
            client.Timeout = TimeSpan.FromSeconds(60);
        });
        builder.Services.AddHttpClient<HttpRealEstateAgentClient>(client =>
        {
            client.Timeout = Timeout.InfiniteTimeSpan;
        }).ConfigurePrimaryHttpMessageHandler(() =>
            new HttpClientHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                UseProxy = false
            });
        builder.Services.AddHttpClient(PharmacyCloudCatalogService.HttpClientName, client =>
        {
            client.Timeout = TimeSpan.FromSeconds(20);
        }).ConfigurePrimaryHttpMessageHandler(() =>
            new HttpClientHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                UseProxy = false
            });
        builder.Services.AddHttpClient<HttpPlatformIntegrationClient>(client =>
        {
            client.Timeout = TimeSpan.FromMinutes(30);
        }).ConfigurePrimaryHttpMessageHandler(() =>
            new HttpClientHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                UseProxy = false
            });
        builder.Services.AddHttpClient<HttpUpdateDiscoveryClient>(client =>
        {
            client.Timeout = TimeSpan.FromSeconds(90);
        });
        builder.Services.Configure<Microsoft.AspNetCore.Http.Json.JsonOptions>(options =>
        {
            options.SerializerOptions.NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString;
            options.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
        });
        builder.Services.AddCors(options =>
        {
            options.AddDefaultPolicy(policy =>
                policy.SetIsOriginAllowed(origin =>
                    Uri.TryCreate(origin, UriKind.Absolute, out var uri) &&
                    (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                     uri.Host == "127.0.0.1"))
                    .AllowAnyHeader()
                    .AllowAnyMethod());
        });
        var app = builder.Build();
        app.UseCors();
        app.Use(async (context, next) =>
        {
            context.Response.OnStarting(() =>
            {
                if (context.Request.Path.StartsWithSegments("/main.dart.js") ||
                    context.Request.Path.StartsWithSegments("/flutter_bootstrap.js") ||
                    context.Request.Path == "/" || context.Request.Path == "/index.html")
                {
                    context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
                    context.Response.Headers.Pragma = "no-cache";
                    context.Response.Headers.Expires = "0";
                }
                return Task.CompletedTask;
            });
            await next();
        });

        app.MapPost("/api/auth/login", LoginRoutes.Login);
        app.MapGet("/api/auth/first-run", SessionApiRoutes.FirstRunStatus);
        app.MapPost("/api/auth/first-run", SessionApiRoutes.ConfigureFirstRun);
        app.MapPost("/api/auth/skip-first-run", SessionApiRoutes.SkipFirstRun);
        app.MapPost("/api/auth/recovery/request", SessionApiRoutes.RecoveryRequest);
        app.MapPost("/api/auth/recovery/status", SessionApiRoutes.RecoveryStatus);
        app.MapPost("/api/auth/recovery/reset", SessionApiRoutes.RecoveryReset);
        app.Use(SessionApiRoutes.AuthenticatedHttp);
        app.Use(SessionApiRoutes.EnforceSubscriptionActivity);
        app.MapGet("/api/auth/session", SessionApiRoutes.CurrentSession);
        app.MapGet("/api/auth/migration-status", SessionApiRoutes.MigrationStatus);
        app.MapPost("/api/auth/renew-session", SessionApiRoutes.RenewSession);
        app.MapPost("/api/auth/logout", SessionApiRoutes.Logout);
        app.MapPost("/api/auth/download-ticket", SessionApiRoutes.CreateDownloadTicket);
        app.MapGet("/api/auth/catalog", LoginRoutes.Catalog);
        app.MapGet("/api/salon/payment-methods", LoginRoutes.NetworkPaymentMethods);
        app.MapGet("/api/pharmacy/items", LoginRoutes.PharmacyItems);
        app.MapPost("/api/pharmacy/items", LoginRoutes.PharmacySaveItem);
        app.MapGet("/api/pharmacy/resolve", LoginRoutes.PharmacyResolve);
        app.MapGet("/api/pharmacy/packages", LoginRoutes.PharmacyPackages);
        app.MapPost("/api/pharmacy/packages/receive", LoginRoutes.PharmacyReceive);
        app.MapGet("/api/pharmacy/outbox", LoginRoutes.PharmacyOutbox);
        app.MapGet("/api/pharmacy/settings", LoginRoutes.PharmacySettings);
        app.MapPost("/api/pharmacy/settings", LoginRoutes.PharmacySaveSettings);

        app.MapGet("/api/platform/status", SystemUpdateRoutes.Status);
        app.MapGet("/api/updates/discover", SystemUpdateRoutes.Discover);
        app.MapGet("/api/updates/health", SystemUpdateRoutes.Health);
        app.MapGet("/api/updates/current", SystemUpdateRoutes.Current);
        app.MapPost("/api/updates/install", SystemUpdateRoutes.Install);
        app.MapPost("/api/platform/activate", SystemUpdateRoutes.Activate);
        app.MapPost("/api/platform/activation-request", SystemUpdateRoutes.RequestActivation);
        app.MapPost("/api/platform/refresh", SystemUpdateRoutes.Refresh);
        app.MapGet("/api/platform/subscription-context", SystemUpdateRoutes.SubscriptionContext);
        app.MapGet("/api/platform/packages", SystemUpdateRoutes.Packages);
        app.MapGet("/api/platform/add-ons", SystemUpdateRoutes.AddOns);
        app.MapGet("/api/platform/subscription-requests", SystemUpdateRoutes.SubscriptionRequests);
        app.MapPost("/api/platform/subscription-requests", SystemUpdateRoutes.CreateSubscriptionRequest);
        app.MapPost("/api/platform/support-requests", SystemUpdateRoutes.CreateSupportTicket);
        app.MapGet("/api/platform/support-conversations", SystemUpdateRoutes.SupportConversations);
        app.MapGet("/api/platform/support-conversations/{id:long}/messages", SystemUpdateRoutes.SupportMessages);
        app.MapPost("/api/platform/support-conversations/{id:long}/messages", SystemUpdateRoutes.SendSupportMessage);
        app.MapGet("/api/printing/agent/download", SystemUpdateRoutes.PrintAgentDownload);

        app.MapGet("/api/whatsapp/preview", LoginRoutes.WhatsAppPreview);
        app.MapGet("/api/whatsapp/setup", LoginRoutes.WhatsAppSetup);
        app.MapPost("/api/whatsapp/attachment", LoginRoutes.UploadWhatsAppAttachment);
        app.MapPost("/api/whatsapp/send", LoginRoutes.SendWhatsAppCampaign);
        app.MapGet("/api/operations/helds", HeldOperationalSaleRoutes.ListHelds);
        app.MapPut("/api/operations/helds/{id:guid}", HeldOperationalSaleRoutes.SaveHeld);
        app.MapDelete("/api/operations/helds/{id:guid}", HeldOperationalSaleRoutes.DeleteHeld);
        app.MapGet("/api/operations/tables", HeldOperationalSaleRoutes.ListTables);
        app.MapPost("/api/operations/tables/{tableNo:int}/open", HeldOperationalSaleRoutes.OpenTable);
        app.MapPost("/api/operations/tables/{tableNo:int}/close", HeldOperationalSaleRoutes.CloseEmptyTable);
        app.MapPut("/api/operations/tables/{tableNo:int}/orders/{id:guid}", HeldOperationalSaleRoutes.SaveTable);
        app.MapPost("/api/operations/tables/{tableNo:int}/orders/{id:guid}/cancel", HeldOperationalSaleRoutes.CancelTableOrder);
        app.MapGet("/api/operations/restaurant-kitchen-settings", HeldOperationalSaleRoutes.Get);
        app.MapPut("/api/operations/restaurant-kitchen-settings", HeldOperationalSaleRoutes.Save);
        app.UseDefaultFiles();
        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = context =>
            {
                var path = context.Context.Request.Path.Value;
                if (path == "/main.dart.js" || path == "/flutter_bootstrap.js" || path == "/" || path == "/index.html")
                {
                    context.Context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
                    context.Context.Response.Headers.Pragma = "no-cache";
                    context.Context.Response.Headers.Expires = "0";
                }
            }
        });
        if (!builder.Environment.IsDevelopment()) app.Urls.Add($"http://127.0.0.1:{port}");
        else if (portArgument is not null) app.Urls.Add($"http://127.0.0.1:{port}");
        app.Run();
    }
}
