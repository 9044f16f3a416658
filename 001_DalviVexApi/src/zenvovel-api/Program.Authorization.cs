using DalviVex.Api;
using DalviVex.Api.Data;
using Npgsql;

// Helpers the start's parts call by these names; each does its job through the declared code.
internal partial class Program
{
    // Api/Program.cs's exports: EvtaRo's DownloadTableAsync does the job.
    internal static Task<IResult> SendTabularExport(string format, string title, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<object?>> rows, string fileName, TabularExportService export, CancellationToken ct) =>
        DalviVex.Api.Program.DownloadTableAsync(format, title, headers, rows, fileName, export, ct);

    // SmartPosnew's exports: the same job.
    internal static Task<IResult> ReturnExportAsync(string format, string title, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<object?>> rows, string fileName, TabularExportService export, CancellationToken ct) =>
        DalviVex.Api.Program.DownloadTableAsync(format, title, headers, rows, fileName, export, ct);

    // backend's first-run routes: EvtaRo's IsLoopback does the job.
    internal static bool IsLocalRequest(HttpContext context) => DalviVex.Api.Program.IsLoopback(context);

    // An ERP form's mutation: the signed-in user (AccountSecurityHttp's session) with the form's right, then the platform's check.
    private static Task<IResult> AuthorizeErp<T>(PlatformIntegrationService platform, HttpContext context, long userNo, string formName, bool insert, CancellationToken ct, Func<Task<T>> action) =>
        AuthorizeFormAsync(platform, context, userNo, formName, insert ? "insert" : "update", ct, action);

    // The manager's forms (VAT, users, permissions, ...): the same checks with the form's update right.
    private static Task<IResult> AuthorizePrivilegedErp<T>(PlatformIntegrationService platform, HttpContext context, long userNo, string formName, CancellationToken ct, Func<Task<T>> action) =>
        AuthorizeFormAsync(platform, context, userNo, formName, "update", ct, action);

    private static Task<IResult> AuthorizeErp(PlatformIntegrationService platform, HttpContext context, long userNo, string formName, bool insert, CancellationToken ct, Func<Task> action) =>
        AuthorizeFormAsync(platform, context, userNo, formName, insert ? "insert" : "delete", ct, async () => { await action(); return new { success = true }; });

    private static async Task<IResult> AuthorizeFormAsync<T>(PlatformIntegrationService platform, HttpContext context, long userNo, string formName, string permission, CancellationToken ct, Func<Task<T>> action)
    {
        if (context.Items["AuthenticatedUserNo"] is not long sessionUserNo || sessionUserNo != userNo)
            return Results.Unauthorized();
        await using (var cn = new NpgsqlConnection(context.RequestServices.GetRequiredService<IConfiguration>()["PostgreSQL:ConnectionString"]))
        {
            await cn.OpenAsync(ct);
            try { await OracleSalesGateway.RequireFormPermissionAsync(cn, userNo, formName, permission, ct); }
            catch (UnauthorizedAccessException) { return Results.Problem("ليس لديك صلاحية على هذه الشاشة.", statusCode: StatusCodes.Status403Forbidden); }
        }
        var access = await platform.AuthorizeEndpointAsync(userNo, true, formName, false, $"{context.Request.Method} {context.Request.Path}", ct);
        if (!access.IsAllowed) return access.Failure!;
        return Results.Ok(await action());
    }
}
