/*
 * Gathers the helpers that route handlers call to admit a request and shape its answer. Most gates
 * run a PlatformIntegrationService check first; only when it allows do they run the handler's
 * action and wrap its result in 200 OK. The ERP form gate and the backup gate first require the
 * session user in HttpContext.Items to match the requested user. Export helpers hand their rows to
 * DownloadTableAsync, and two small classes let one database bootstrap run at a time and forward
 * kitchen tickets to the print agent.
 */
using System.Text.Json;
using DalviVex.Api;
using DalviVex.Api.Contracts;
using DalviVex.Api.Data;

// Helpers the start's parts call by these names; each does its job through the declared code.
internal partial class Program
{
    // Program.InventoryHandlers.cs's exports: DownloadTableAsync (Program.Helpers.cs) does the job.
    internal static Task<IResult> SendTabularExport(string format, string title, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<object?>> rows, string fileName, TabularExportService export, CancellationToken ct) =>
        DalviVex.Api.Program.DownloadTableAsync(format, title, headers, rows, fileName, export, ct);

    // Program.EndpointHandlers.cs's exports: the same job.
    internal static Task<IResult> ReturnExportAsync(string format, string title, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<object?>> rows, string fileName, TabularExportService export, CancellationToken ct) =>
        DalviVex.Api.Program.DownloadTableAsync(format, title, headers, rows, fileName, export, ct);

    // The first-run routes of Program.RouteClasses.cs: IsLoopback (Program.Helpers.cs) does the job.
    internal static bool IsLocalRequest(HttpContext context) => DalviVex.Api.Program.IsLoopback(context);

    // An ERP form's mutation: the signed-in user (AccountSecurityHttp's session), then the platform's check on the feature;
    // the gateway member checks the user's right on its own window (FORM_PERMISSION_DENIED).
    private static Task<IResult> AuthorizeErp<T>(PlatformIntegrationService platform, HttpContext context, long userNo, string formName, bool insert, CancellationToken ct, Func<Task<T>> action) =>
        AuthorizeFormAsync(platform, context, userNo, formName, ct, action);

    // The manager's forms (VAT, users, permissions, ...): the same checks.
    private static Task<IResult> AuthorizePrivilegedErp<T>(PlatformIntegrationService platform, HttpContext context, long userNo, string formName, CancellationToken ct, Func<Task<T>> action) =>
        AuthorizeFormAsync(platform, context, userNo, formName, ct, action);

    /// <summary>
    /// Actions that return nothing answer { success = true }, so the client still gets a JSON body.
    /// </summary>
    private static Task<IResult> AuthorizePrivilegedErp(PlatformIntegrationService platform, HttpContext context, long userNo, string formName, CancellationToken ct, Func<Task> action) =>
        AuthorizeFormAsync(platform, context, userNo, formName, ct, async () => { await action(); return new { success = true }; });

    /// <summary>
    /// Same wrapping as above, for ERP form actions that return nothing.
    /// </summary>
    private static Task<IResult> AuthorizeErp(PlatformIntegrationService platform, HttpContext context, long userNo, string formName, bool insert, CancellationToken ct, Func<Task> action) =>
        AuthorizeFormAsync(platform, context, userNo, formName, ct, async () => { await action(); return new { success = true }; });

    /// <summary>
    /// Order matters: the session match is checked before the platform is asked, and the platform
    /// is asked before the action runs.
    /// </summary>
    private static async Task<IResult> AuthorizeFormAsync<T>(PlatformIntegrationService platform, HttpContext context, long userNo, string feature, CancellationToken ct, Func<Task<T>> action)
    {
        // A missing session value, or one for another user, gives 401 without calling the
        // platform.
        if (context.Items["AuthenticatedUserNo"] is not long sessionUserNo || sessionUserNo != userNo)
            return Results.Unauthorized();
        // The feature name is the form name, and the endpoint code is this request's method and
        // path.
        var access = await platform.AuthorizeEndpointAsync(userNo, true, feature, false, $"{context.Request.Method} {context.Request.Path}", ct);
        if (!access.IsAllowed) return access.Failure!;
        // Only an UnauthorizedAccessException from the action becomes 403; any other exception
        // goes on to the caller.
        try { return Results.Ok(await action()); }
        catch (UnauthorizedAccessException) { return Results.Problem("ليس لديك صلاحية على هذه الشاشة.", statusCode: StatusCodes.Status403Forbidden); }
    }

    // The platform's check first; when it refuses, the route returns its answer.
    private static async Task<IResult> GateAsync<T>(Task<PlatformAccess> check, Func<Task<T>> action)
    {
        var access = await check;
        if (!access.IsAllowed) return access.Failure!;
        var result = await action();
        // An action that already returns an IResult is passed through unchanged; any other value
        // is wrapped in 200 OK.
        return result as IResult ?? Results.Ok(result);
    }

    /// <summary>
    /// Actions with no result answer { success = true } after the same platform check.
    /// </summary>
    private static Task<IResult> GateAsync(Task<PlatformAccess> check, Func<Task> action) =>
        GateAsync(check, async () => { await action(); return new { success = true }; });

    /// <summary>
    /// manage picks the SalonTechnicians feature, otherwise SalonTasks; both use the endpoint code
    /// /api/salon.
    /// </summary>
    private static Task<IResult> AuthorizeSalon<T>(PlatformIntegrationService platform, long userNo, bool manage, CancellationToken ct, Func<Task<T>> action) =>
        GateAsync(platform.AuthorizeEndpointAsync(userNo, true, manage ? "SalonTechnicians" : "SalonTasks", false, "/api/salon", ct), action);

    private static Task<IResult> AuthorizeSalon(PlatformIntegrationService platform, long userNo, bool manage, CancellationToken ct, Func<Task> action) =>
        GateAsync(platform.AuthorizeEndpointAsync(userNo, true, manage ? "SalonTechnicians" : "SalonTasks", false, "/api/salon", ct), action);

    private static Task<IResult> AuthorizeDashboardTargetAsync(PlatformIntegrationService platform, long userNo, CancellationToken ct, Func<Task> action) =>
        GateAsync(platform.AuthorizeEndpointAsync(userNo, true, "Dashboard", false, "POST /api/dashboard/monthly-target", ct), action);

    // Backups and their Google Drive copies: the signed-in manager (DatabaseBackupService's owner check).
    private static async Task<IResult> AuthorizeBackupRestoreAsync<T>(DatabaseBackupService backups, HttpContext context, long? userNo, CancellationToken ct, Func<Task<T>> action)
    {
        // A null userNo means the session user. A given userNo must equal the session user, or the
        // answer is 401.
        if (context.Items["AuthenticatedUserNo"] is not long sessionUserNo || (userNo is { } requested && requested != sessionUserNo))
            return Results.Unauthorized();
        // Runs with the session user, not the requested one, before the action; an exception from
        // it stops the action.
        await backups.EnsureOwnerAsync(sessionUserNo, ct);
        var result = await action();
        return result as IResult ?? Results.Ok(result);
    }

    /// <summary>
    /// A fixed 413 problem with an Arabic title and detail.
    /// </summary>
    private static IResult PayloadTooLarge() =>
        Results.Problem(statusCode: StatusCodes.Status413PayloadTooLarge, title: "الملف المرفق كبير جداً", detail: "لم يتم قبول الطلب.");

    /// <summary>
    /// The request's user fills both user fields of the document request, with no documents and a
    /// financial intent. update picks the PUT code, otherwise the POST code.
    /// </summary>
    private static Task<IResult> AuthorizePurchaseMutationAsync<T>(PlatformIntegrationService platform, PurchaseReturnRequest request, bool update, CancellationToken ct, Func<Task<T>> action) =>
        GateAsync(platform.AuthorizeOperationMutationAsync(new PlatformDocumentRequest(request.UserNo, request.UserNo, [], new PlatformFinancialIntent(true),
            update ? "PUT /api/purchases/returns/{returnNo}" : "POST /api/purchases/returns"), ct), action);

    private static Task<IResult> AuthorizePurchaseAccessAsync(PlatformIntegrationService platform, long userNo, bool mutation, CancellationToken ct, Func<Task> action) =>
        GateAsync(platform.AuthorizeEndpointAsync(userNo, mutation, "PurchaseReturns", false, "/api/purchases/returns", ct), action);

    /// <summary>
    /// after runs only when the action completes. It receives the action's result and finishes
    /// before the response is built. If it throws, the action's work is already done, but the
    /// caller gets the exception instead of 200.
    /// </summary>
    private static Task<IResult> AuthorizeOperationMutationAsync<T>(PlatformIntegrationService platform, long userNo, PlatformFinancialIntent? intent, string endpointCode, CancellationToken ct, Func<Task<T>> action, Func<T, Task>? after = null) =>
        GateAsync(platform.AuthorizeOperationMutationAsync(new PlatformDocumentRequest(userNo, userNo, [], intent, endpointCode), ct), async () =>
        {
            var result = await action();
            if (after is not null) await after(result);
            return result;
        });

    /// <summary>
    /// The with expression keeps the caller's document request and replaces only its endpoint code.
    /// </summary>
    private static Task<IResult> AuthorizeOperationDeleteAsync(PlatformIntegrationService platform, PlatformDocumentRequest request, string endpointCode, CancellationToken ct, Func<Task> action) =>
        GateAsync(platform.AuthorizeOperationMutationAsync(request with { EndpointCode = endpointCode }, ct), action);

    /// <summary>
    /// The request's CheckpointNo is passed as the user number. insert picks the POST code,
    /// otherwise the PUT code.
    /// </summary>
    private static Task<IResult> AuthorizeItemAsync<T>(PlatformIntegrationService platform, PlatformRequest request, bool insert, CancellationToken ct, Func<Task<T>> action) =>
        GateAsync(platform.AuthorizeEndpointAsync(request.CheckpointNo, true, "Items", false, insert ? "POST /api/erp/items" : "PUT /api/erp/items", ct), action);

    /// <summary>
    /// Same as above for actions with no result, except that the non-insert code is DELETE.
    /// </summary>
    private static Task<IResult> AuthorizeItemAsync(PlatformIntegrationService platform, PlatformRequest request, bool insert, CancellationToken ct, Func<Task> action) =>
        GateAsync(platform.AuthorizeEndpointAsync(request.CheckpointNo, true, "Items", false, insert ? "POST /api/erp/items" : "DELETE /api/erp/items", ct), action);

    // A document's PDF or WhatsApp copy: the user must be able to open the document first.
    private static async Task<IResult> EnsureDocumentCheckpointAsync<T>(ReservationPdfService documents, IOracleSalesGateway svc, long? userNo, string kind, long documentNo, CancellationToken ct, Func<Task<T>> action)
    {
        // A missing user gives 401 before any lookup.
        if (userNo is not { } user) return Results.Unauthorized();
        // Any exception from the reservation read stops the action before it runs.
        await svc.GetReservationAsync(user, documentNo, ct);
        return Results.Ok(await action());
    }

    /// <summary>
    /// Only the value "true" in any letter case counts; "1" or a missing parameter does not.
    /// </summary>
    private static bool HasReplacementConfirmation(HttpRequest request) =>
        string.Equals(request.Query["replacement"], "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Without a session user the answer is a refused access carrying 401, and the platform is not
    /// asked. Otherwise the feature name is the intent's enum name, and the purpose is appended to
    /// the endpoint code in parentheses.
    /// </summary>
    private static Task<PlatformAccess> AuthorizeReceiptInvoiceAccessAsync(HttpContext context, PlatformIntegrationService platform, long saleNo, string purpose, PlatformDeliveryIntent intent, CancellationToken ct) =>
        context.Items["AuthenticatedUserNo"] is long userNo
            ? platform.AuthorizeEndpointAsync(userNo, false, intent.ToString(), true, $"{context.Request.Method} {context.Request.Path} ({purpose})", ct)
            : Task.FromResult(new PlatformAccess(false, Results.Unauthorized()));

    // A table export of a gateway's rows (their fields as the columns), through DownloadTableAsync (Program.Helpers.cs).
    private static Task<IResult> ExportRowsAsync<T>(string format, string title, IEnumerable<T> rows, string fileName, TabularExportService export, CancellationToken ct)
    {
        // The same property array gives both the headers and each row's values, so every value
        // stays under its own header.
        var fields = typeof(T).GetProperties();
        return DalviVex.Api.Program.DownloadTableAsync(format, title, fields.Select(field => field.Name).ToList(),
            rows.Select(row => (IReadOnlyList<object?>)fields.Select(field => field.GetValue(row)).ToList()).ToList(), fileName, export, ct);
    }

    // An uploaded file's bytes (the form's first file, or the body).
    private static async Task<(byte[] Bytes, string ContentType, string FileName)> ReadUploadAsync(HttpRequest request, CancellationToken ct)
    {
        // The whole upload is copied into memory before it is returned.
        using var buffer = new MemoryStream();
        // A form with at least one file gives that first file's bytes, type and name; otherwise
        // the raw body is read.
        if (request.HasFormContentType && (await request.ReadFormAsync(ct)).Files.FirstOrDefault() is { } file)
        {
            await file.CopyToAsync(buffer, ct);
            return (buffer.ToArray(), file.ContentType, file.FileName);
        }
        await request.Body.CopyToAsync(buffer, ct);
        // A body without a content type is labelled application/octet-stream and named "upload".
        return (buffer.ToArray(), request.ContentType ?? "application/octet-stream", "upload");
    }
}

// Admission for the database bootstraps that first run and recovery start: one at a time.
internal static class DatabaseOperationGate
{
    /// <summary>
    /// An initial count of 1 and a maximum of 1 let only one bootstrap run at a time within the
    /// process.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task RunInDatabaseBootstrapAsync(CancellationToken ct, Func<CancellationToken, Task> operation)
    {
        // The wait happens before the try, so a cancelled wait does not release a slot it never
        // took. The finally releases the slot even when the operation throws.
        await Gate.WaitAsync(ct);
        try { await operation(ct); }
        finally { Gate.Release(); }
    }
}

// Kitchen tickets go to the local print agent (003) at PRITEZO_PRINT_AGENT_URL, its own address setting.
internal static class KitchenTicketPrinter
{
    public static async Task<IResult> PrintAsync(JsonElement request, IHttpClientFactory http, CancellationToken ct)
    {
        var agent = Environment.GetEnvironmentVariable("PRITEZO_PRINT_AGENT_URL") ?? "http://127.0.0.1:5094";
        // The request JSON is forwarded as it is. A trailing slash on the address is trimmed so
        // the path gets a single slash.
        using var response = await http.CreateClient().PostAsJsonAsync($"{agent.TrimEnd('/')}/print-kitchen-ticket", request, ct);
        // The agent's body and status code, including error codes, are relayed to the caller as
        // JSON. A failure to reach the agent throws rather than producing an answer.
        return Results.Content(await response.Content.ReadAsStringAsync(ct), "application/json", statusCode: (int)response.StatusCode);
    }
}
