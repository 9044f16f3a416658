using DalviVex.Api.Contracts;
using DalviVex.Api.Data;

internal partial class Program
{
    public static void Main(string[] args)
    {
        // Either spelling is accepted in any case, for example "--Unattended" or "/UNATTENDED". It
        // only sets a process-wide AppContext switch that other code can read.
        var unattended = args.Any(argument => string.Equals(argument, "--unattended", StringComparison.OrdinalIgnoreCase) || string.Equals(argument, "/unattended", StringComparison.OrdinalIgnoreCase));
        if (unattended) AppContext.SetSwitch("DalviVex.AutomationMode", true);
        // Supports both "--port 9000" and "--port=9000", case-insensitively, and the first match
        // wins. If the name is the last argument with nothing after it, the loop keeps scanning
        // and can return null.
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
        // Out-of-range or unparsable values keep the default, so "0", "70000" or "abc" all leave
        // 5080.
        var port = 5080;
        var portArgument = CommandValue("--port");
        if (portArgument is not null && int.TryParse(portArgument, out var parsedPort) && parsedPort is > 0 and <= 65535)
            port = parsedPort;
        // Surrounding whitespace and then quotes are stripped, and a relative path is resolved
        // against the current working directory. A missing or blank value leaves the framework's
        // default web root.
        var webRoot = CommandValue("--webroot");
        var options = new WebApplicationOptions
        {
            Args = args,
            WebRootPath = string.IsNullOrWhiteSpace(webRoot)
                ? null
                : Path.GetFullPath(webRoot.Trim().Trim('"'))
        };
        var builder = WebApplication.CreateBuilder(options);
        // Raises Kestrel's per-request body cap to 2 GiB (2,147,483,648 bytes) so large uploads
        // are not rejected before they reach a handler.
        builder.WebHost.ConfigureKestrel(options =>
            options.Limits.MaxRequestBodySize = 2L * 1024 * 1024 * 1024);
        // The multipart form reader has its own limit, so it must also be raised to 2 GiB, or form
        // uploads would still fail at the form default.
        builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(options =>
            options.MultipartBodyLengthLimit = 2L * 1024 * 1024 * 1024);
        // Hosted services start and stop in parallel, so one slow service does not delay the
        // others.
        builder.Services.Configure<HostOptions>(options =>
        {
            options.ServicesStartConcurrently = true;
            options.ServicesStopConcurrently = true;
        });
        // Each typed client gets its own timeout that fits its calls, from 20 seconds up to 30
        // minutes.
        builder.Services.AddHttpClient<HttpFinanceAccountMappingClient>(client =>
        {
            client.Timeout = TimeSpan.FromSeconds(60);
        });
        builder.Services.AddHttpClient<HttpRealEstateAgentClient>(client =>
        {
            // With no client timeout, requests on this client end only through a cancellation
            // token or a connection failure.
            client.Timeout = Timeout.InfiniteTimeSpan;
        }).ConfigurePrimaryHttpMessageHandler(() =>
            new HttpClientHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                UseProxy = false
            });
        // Registered by name instead of by type, so consumers must ask the factory for this exact
        // name.
        builder.Services.AddHttpClient(PharmacyCloudCatalogService.HttpClientName, client =>
        {
            client.Timeout = TimeSpan.FromSeconds(20);
        }).ConfigurePrimaryHttpMessageHandler(() =>
            new HttpClientHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                UseProxy = false
            });
        // The long timeout allows slow platform operations. As with the clients above, the proxy
        // is bypassed and client certificates are chosen manually.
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
        // Lets clients send numbers as strings, for example "42" binds to an int, and reads and
        // writes enums by name instead of by number.
        builder.Services.Configure<Microsoft.AspNetCore.Http.Json.JsonOptions>(options =>
        {
            options.SerializerOptions.NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString;
            options.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
        });
        builder.Services.AddCors(options =>
        {
            // Any scheme and port is allowed as long as the host is localhost, in any case, or
            // 127.0.0.1. Origins that do not parse as absolute URIs, such as "null", are rejected.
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
        // The header callback runs just before headers are sent, so it also covers responses
        // produced by later middleware and endpoints.
        app.Use(async (context, next) =>
        {
            context.Response.OnStarting(() =>
            {
                // StartsWithSegments also matches subpaths such as "/main.dart.js/x", while "/"
                // and "/index.html" must match exactly.
                if (context.Request.Path.StartsWithSegments("/main.dart.js") ||
                    context.Request.Path.StartsWithSegments("/flutter_bootstrap.js") ||
                    context.Request.Path == "/" || context.Request.Path == "/index.html")
                {
                    // Together these three headers force browsers and proxies to fetch the app
                    // shell again on every load, so a new build shows up without stale scripts.
                    context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
                    context.Response.Headers.Pragma = "no-cache";
                    context.Response.Headers.Expires = "0";
                }
                return Task.CompletedTask;
            });
            await next();
        });

        // These endpoints run at the end of the pipeline, after every Use middleware, so the
        // session checks below see these requests too.
        app.MapPost("/api/auth/login", LoginRoutes.Login);
        app.MapGet("/api/auth/first-run", SessionApiRoutes.FirstRunStatus);
        app.MapPost("/api/auth/first-run", SessionApiRoutes.ConfigureFirstRun);
        app.MapPost("/api/auth/skip-first-run", SessionApiRoutes.SkipFirstRun);
        app.MapPost("/api/auth/recovery/request", SessionApiRoutes.RecoveryRequest);
        app.MapPost("/api/auth/recovery/status", SessionApiRoutes.RecoveryStatus);
        app.MapPost("/api/auth/recovery/reset", SessionApiRoutes.RecoveryReset);
        // Authentication runs before the subscription check, and both run for every request that
        // reaches this point, including static files served further down.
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
        // The long constraint means a non-numeric id does not match this route, which gives a 404
        // instead of a binding error.
        app.MapGet("/api/platform/support-conversations/{id:long}/messages", SystemUpdateRoutes.SupportMessages);
        app.MapPost("/api/platform/support-conversations/{id:long}/messages", SystemUpdateRoutes.SendSupportMessage);
        app.MapGet("/api/printing/agent/download", SystemUpdateRoutes.PrintAgentDownload);

        app.MapGet("/api/whatsapp/preview", LoginRoutes.WhatsAppPreview);
        app.MapGet("/api/whatsapp/setup", LoginRoutes.WhatsAppSetup);
        app.MapPost("/api/whatsapp/attachment", LoginRoutes.UploadWhatsAppAttachment);
        app.MapPost("/api/whatsapp/send", LoginRoutes.SendWhatsAppCampaign);
        app.MapGet("/api/operations/helds", HeldOperationalSaleRoutes.ListHelds);
        // Ids must parse as GUIDs, and table numbers as ints, for these routes to match.
        app.MapPut("/api/operations/helds/{id:guid}", HeldOperationalSaleRoutes.SaveHeld);
        app.MapDelete("/api/operations/helds/{id:guid}", HeldOperationalSaleRoutes.DeleteHeld);
        app.MapGet("/api/operations/tables", HeldOperationalSaleRoutes.ListTables);
        app.MapPost("/api/operations/tables/{tableNo:int}/open", HeldOperationalSaleRoutes.OpenTable);
        app.MapPost("/api/operations/tables/{tableNo:int}/close", HeldOperationalSaleRoutes.CloseEmptyTable);
        app.MapPut("/api/operations/tables/{tableNo:int}/orders/{id:guid}", HeldOperationalSaleRoutes.SaveTable);
        app.MapPost("/api/operations/tables/{tableNo:int}/orders/{id:guid}/cancel", HeldOperationalSaleRoutes.CancelTableOrder);
        app.MapGet("/api/operations/restaurant-kitchen-settings", HeldOperationalSaleRoutes.Get);
        app.MapPut("/api/operations/restaurant-kitchen-settings", HeldOperationalSaleRoutes.Save);
        // Must come before UseStaticFiles, because it rewrites "/" to the default document that
        // the static file middleware then serves.
        app.UseDefaultFiles();
        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = context =>
            {
                var path = context.Context.Request.Path.Value;
                // Here the match is exact on the raw path, so these headers are set on static
                // responses even if the earlier middleware would not set them.
                if (path == "/main.dart.js" || path == "/flutter_bootstrap.js" || path == "/" || path == "/index.html")
                {
                    context.Context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
                    context.Context.Response.Headers.Pragma = "no-cache";
                    context.Context.Response.Headers.Expires = "0";
                }
            }
        });
        // In production the server always listens only on loopback. In development it binds only
        // when --port was given, so "--port abc" binds 5080, and with no flag the configured
        // default URLs apply.
        if (!builder.Environment.IsDevelopment()) app.Urls.Add($"http://127.0.0.1:{port}");
        else if (portArgument is not null) app.Urls.Add($"http://127.0.0.1:{port}");
        // Blocks until the host shuts down.
        app.Run();
    }
}
