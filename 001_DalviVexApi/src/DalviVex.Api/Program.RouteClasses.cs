/*
 * Static handlers for minimal-API endpoints. Each one receives route, query or body values plus
 * services supplied by the framework, passes the work to a service or gateway, and wraps the
 * outcome in an IResult, usually 200 OK. Most write handlers first await
 * PlatformIntegrationService.EnsureCanCreateAsync with a feature key, so the service call runs
 * only if that check returns. Session handlers read values that earlier middleware must place in
 * HttpContext.Items. Setup and update endpoints refuse callers that are not local, and a filter
 * blocks business-specific paths whose configured activity does not match.
 */
using DalviVex.Api;
using DalviVex.Api.Contracts;
using DalviVex.Api.Data;
using DalviVex.Api.Services;

/// <summary>
/// Despite its name, this class also holds the catalog, pharmacy, payment-method and WhatsApp
/// campaign handlers. They are grouped here only as static route targets.
/// </summary>
public static class LoginRoutes
{
    public static async Task<IResult> Login(
        LoginRequest request,
        IOracleSalesGateway gateway,
        CancellationToken cancellationToken)
    {
        // The user name is rejected when it is blank or whitespace-only, but the password only
        // when it is empty. A password of spaces therefore reaches the gateway. A request with
        // UserName "  " gets a 400 validation problem keyed "credentials", and the gateway is
        // never called.
        if (string.IsNullOrWhiteSpace(request.UserName) || string.IsNullOrEmpty(request.Password))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["credentials"] = new[] { "User name and password are required." }
            });
        }

        // A null result from the gateway means the credentials were refused and produces 401. Any
        // non-null result becomes the 200 body unchanged.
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

    /// <summary>
    /// The feature check for "inventory.items" runs before SaveItem. If the check throws, the
    /// exception ends the request and nothing is saved.
    /// </summary>
    public static async Task<IResult> PharmacySaveItem(PharmacyItemSave request, PharmacyService pharmacy, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "inventory.items");
        return Results.Ok(await pharmacy.SaveItem(request, ct));
    }

    public static async Task<IResult> PharmacyResolve(long userNo, string scan, PharmacyService pharmacy, CancellationToken ct)
        => Results.Ok(await pharmacy.Resolve(userNo, scan, ct));

    public static async Task<IResult> PharmacyPackages(long userNo, string? query, PharmacyService pharmacy, CancellationToken ct)
        => Results.Ok(await pharmacy.Packages(userNo, query, ct));

    /// <summary>
    /// Receiving packages is gated under the "purchases.invoice" feature key, not a
    /// pharmacy-specific key.
    /// </summary>
    public static async Task<IResult> PharmacyReceive(PharmacyPackageReceive request, PharmacyService pharmacy, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "purchases.invoice");
        return Results.Ok(await pharmacy.Receive(request, ct));
    }

    public static async Task<IResult> PharmacyOutbox(long userNo, PharmacyService pharmacy, CancellationToken ct)
        => Results.Ok(await pharmacy.Outbox(userNo, ct));

    public static async Task<IResult> PharmacySettings(long userNo, long warehouseNo, PharmacyService pharmacy, CancellationToken ct)
        => Results.Ok(await pharmacy.Settings(userNo, warehouseNo, ct));

    /// <summary>
    /// Reading settings needs no feature check. Saving them is gated under "admin.settings".
    /// </summary>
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

    /// <summary>
    /// A missing segment becomes "all". The other filters (query, region, selected user, date
    /// range) pass through as null when absent, and the service decides what null means.
    /// </summary>
    public static async Task<IResult> WhatsAppPreview(long userNo, string? segment, string? query, long? regionNo, long? selectedUserNo, DateTime? from, DateTime? to, WhatsAppCampaignService service, CancellationToken ct)
        => Results.Ok(await service.PreviewAsync(userNo, segment ?? "all", query, regionNo, selectedUserNo, from, to, ct));

    public static async Task<IResult> WhatsAppSetup(long userNo, WhatsAppCampaignService service, CancellationToken ct)
        => Results.Ok(await service.GetSetupAsync(userNo, ct));

    /// <summary>
    /// The service stores the upload and returns a path. The response pairs that path with the
    /// client's original file name and its size in bytes.
    /// </summary>
    public static async Task<IResult> UploadWhatsAppAttachment(long userNo, IFormFile attachment, WhatsAppCampaignService service, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "whatsapp.automation");
        var path = await service.SaveAttachmentAsync(userNo, attachment, ct);
        return Results.Ok(new { path, fileName = attachment.FileName, size = attachment.Length });
    }

    /// <summary>
    /// Sending uses the same "whatsapp.automation" key as attachment upload, so both are gated by
    /// one feature.
    /// </summary>
    public static async Task<IResult> SendWhatsAppCampaign(WhatsAppCampaignRequest request, WhatsAppCampaignService service, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "whatsapp.automation");
        return Results.Ok(await service.SendAsync(request, ct));
    }
}



public static class SessionApiRoutes
{
    /// <summary>
    /// Program.IsLocalRequest decides locality. A remote caller gets a bare 403 rather than 401,
    /// because this is about origin, not authentication.
    /// </summary>
    public static async Task<IResult> FirstRunStatus(HttpContext context, AccountSessionStore sessions, CancellationToken ct)
        => Program.IsLocalRequest(context) ? Results.Ok(await sessions.GetFirstRunStatusAsync(ct)) : Results.StatusCode(StatusCodes.Status403Forbidden);

    /// <summary>
    /// The request values are passed straight to the store. Any validation of them happens inside
    /// ConfigureFirstRunAsync.
    /// </summary>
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
        // After skipping setup, the response carries a fixed user name and password in its body
        // rather than values chosen by the caller.
        return Results.Ok(new { success = true, userName = "1", password = "1357" });
    }

    /// <summary>
    /// AccountSecurityHttp is resolved from the request's service scope on every call and given the
    /// next delegate. Whether the request continues down the pipeline is up to its Invoke.
    /// </summary>
    public static Task AuthenticatedHttp(HttpContext context, RequestDelegate next)
        => context.RequestServices.GetRequiredService<AccountSecurityHttp>().Invoke(context, next);

    public static async Task EnforceSubscriptionActivity(HttpContext context, Func<Task> next)
    {
        var path = context.Request.Path;
        // The invoice report settings are read only for the three business-specific prefixes, so
        // other paths skip that lookup. StartsWithSegments matches whole segments:
        // "/api/pharmacy/items" matches, but "/api/pharmacy-x" does not.
        var activity = path.StartsWithSegments("/api/salon") || path.StartsWithSegments("/api/auto-parts") || path.StartsWithSegments("/api/pharmacy")
            ? (await context.RequestServices.GetRequiredService<IOracleSalesGateway>().GetInvoiceReportSettingsAsync(context.RequestAborted)).BusinessActivity
            : null;
        // Each prefix maps to the activity name it requires. For example, "/api/auto-parts/stock"
        // needs "auto_parts". The comparison ignores case, so "AUTO_PARTS" passes, while a null or
        // different BusinessActivity fails.
        var operationalPath = path.StartsWithSegments("/api/salon") ? "salon"
            : path.StartsWithSegments("/api/auto-parts") ? "auto_parts"
            : path.StartsWithSegments("/api/pharmacy") ? "pharmacy"
            : null;
        if (operationalPath is not null && !string.Equals(activity, operationalPath, StringComparison.OrdinalIgnoreCase))
        {
            // The response is a 403 with no body, and next is never called, so the endpoint does
            // not run.
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
        await next();
    }

    /// <summary>
    /// The item is unboxed to long. If AuthenticatedUserNo is missing or not a long, this throws
    /// instead of returning a result.
    /// </summary>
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
        // The token comes from HttpContext.Items. A null return from RenewActiveSessionAsync
        // produces 401; otherwise the new expiry is returned as expiresAt.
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
        // The cancellation token passed is default, so an aborted request cannot cancel the logout
        // through this argument.
        await sessions.LogoutAsync(
            (string)context.Items["AuthenticatedToken"]!,
            default);
        return Results.NoContent();
    }

    /// <summary>
    /// The URL is built from the requested path and the caller's current session token. The handler
    /// itself does not check the path.
    /// </summary>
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
        // Both recovery lookups return whatever the service produces as the 200 body. They carry
        // no session or local-only check here.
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
        // Reset's outcome is not inspected. A failure surfaces only if the service throws, and
        // otherwise the reply is always success = true.
        await service.Reset(request, ct);
        return Results.Ok(new { success = true });
    }
}

/// <summary>
/// This class covers held sales, restaurant tables and the kitchen settings that sit alongside
/// them.
/// </summary>
public static class HeldOperationalSaleRoutes
{
    public static async Task<IResult> ListHelds(long userNo, HeldSalesService service, CancellationToken ct)
        => Results.Ok(await service.List(userNo, ct));

    public static async Task<IResult> SaveHeld(Guid id, HoldSaleRequest request, HeldSalesService service, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "sales.hold");
        return Results.Ok(await service.Save(id, request, ct));
    }

    /// <summary>
    /// The id, user number and revision from the route or query are forwarded as given. Deletion
    /// replies 204 with no body.
    /// </summary>
    public static async Task<IResult> DeleteHeld(Guid id, long userNo, int revision, HeldSalesService service, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "sales.hold");
        await service.Delete(id, userNo, revision, ct);
        return Results.NoContent();
    }

    public static async Task<IResult> ListTables(long userNo, HeldSalesService service, CancellationToken ct)
        => Results.Ok(await service.ListTables(userNo, ct));

    /// <summary>
    /// Opening a table returns the service's result, which the client uses in later table calls
    /// together with the Guid id.
    /// </summary>
    public static async Task<IResult> OpenTable(int tableNo, long userNo, HeldSalesService service, PlatformIntegrationService platform, CancellationToken ct)
    {
        await platform.EnsureCanCreateAsync(ct, "sales.hold");
        return Results.Ok(await service.OpenTable(tableNo, userNo, ct));
    }

    /// <summary>
    /// Closing an empty table and saving a table both need the table number and the held-sale id
    /// together, under the same "sales.hold" key.
    /// </summary>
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

    /// <summary>
    /// The request body is forwarded with the id and table number, and the service result is the
    /// response body.
    /// </summary>
    public static async Task<IResult> CancelTableOrder(int tableNo, Guid id, CancelTableOrderRequest request, HeldSalesService service, CancellationToken ct)
    {
        var result = await service.CancelTableOrder(id, tableNo, request, ct);
        return Results.Ok(result);
    }

    /// <summary>
    /// The kind string reaches the service unchanged. Any checking of allowed kinds happens there.
    /// </summary>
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
    /// <summary>
    /// The body is built from constants with no service calls, so it reports ok whenever the app
    /// can answer requests at all.
    /// </summary>
    public static IResult Health()
        => Results.Ok(new { status = "ok", release = "v130-platform-integration", platformIntegration = true, subscriptionRenewalPolicy = true });

    public static async Task<IResult> Status(PlatformIntegrationService service, CancellationToken ct)
        => Results.Ok(await service.GetStatusAsync(ct));

    /// <summary>
    /// The nullable force flag becomes true only when explicitly true. Null and false both request
    /// a normal lookup for the reported installed version.
    /// </summary>
    public static async Task<IResult> Discover(bool? force, string? installedVersion, SystemUpdateDiscoveryService service, CancellationToken ct)
        => Results.Ok(await service.GetForInstalledVersionAsync(installedVersion, force == true, ct));

    public static IResult Current(SystemUpdateInstallerService service)
        => Results.Ok(service.Status());

    /// <summary>
    /// This handler checks the socket's remote address directly instead of calling
    /// Program.IsLocalRequest. A null address counts as non-local. IPAddress.IsLoopback accepts
    /// 127.x.x.x and ::1.
    /// </summary>
    public static IResult Install(HttpContext context, SystemUpdateInstallerService service)
    {
        var clientAddress = context.Connection.RemoteIpAddress;
        if (clientAddress is null || !System.Net.IPAddress.IsLoopback(clientAddress))
            return Results.Problem("يجب تثبيت محدّث PRITEZO المحلي على هذه النقطة؛ لا يمكن للنقطة الفرعية تحديث الجهاز الرئيسي.", statusCode: StatusCodes.Status409Conflict);
        // The reply is 202 Accepted, with whatever Start returns as the body.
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

    /// <summary>
    /// The send result is discarded, and the caller gets an empty 200.
    /// </summary>
    public static async Task<IResult> SendSupportMessage(long id, PlatformSupportMessage request, PlatformIntegrationService service, CancellationToken ct)
    {
        await service.SendSupportMessageAsync(id, request, ct);
        return Results.Ok();
    }

    public static IResult PrintAgentDownload()
    {
        // The zip is looked up in a Downloads folder under the application's base directory, not
        // the working directory.
        var path = Path.Combine(AppContext.BaseDirectory, "Downloads", "PRITEZO-Local-Print-Agent.zip");
        // A missing file produces a 404 problem response rather than an exception.
        if (!File.Exists(path)) return Results.Problem("حزمة وكيل الطباعة غير موجودة في الخادم.", statusCode: StatusCodes.Status404NotFound);
        // Range processing lets clients request parts of the file, for example to resume an
        // interrupted download.
        return Results.File(path, "application/zip", "PRITEZO-Local-Print-Agent.zip", enableRangeProcessing: true);
    }
}
