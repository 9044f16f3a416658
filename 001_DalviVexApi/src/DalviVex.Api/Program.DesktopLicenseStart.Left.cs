/*
 * Starts the desktop-hosted web API. It sets runtime switches, registers the sales gateway,
 * licensing, invoicing and backup services as singletons, and configures CORS and file-persisted
 * data-protection keys before building the app. After the build it takes a startup database
 * backup, tries to arrange database autostart, and starts a background loop that triggers one
 * scheduled backup per calendar day. Each request then passes a custom CORS and header middleware,
 * then a license gate that returns 403 unless the path is one of a few public ones, and finally
 * reaches a minimal API endpoint, most of which forward directly to one service method. Failures
 * of the startup backup and autostart steps are logged and do not stop startup.
 */
using System.IO;
using System.IO.Compression;
using System.Data;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Threading;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Npgsql;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using QRCoder;
using DalviVex.Api.Contracts;
using DalviVex.Api.Data;

// Called as a static method before the host builder is created, so it cannot use any of the
// services registered below.
DalviVex.Api.Data.DesktopMigrationService.BootstrapDesktopRuntimeIfConfigured();
// These switches are process-wide and are set before anything is built. The first lets HttpClient
// use HTTP/2 over plain-text connections, and the second turns off HTTP/3 for its sockets handler.
AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2UnencryptedSupport", true);
AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http3Support", false);
var builder = WebApplication.CreateBuilder(args);
builder.Services.Configure<FormOptions>(options =>
{
    // 512 × 1024 × 1024 = 536,870,912 bytes (512 MiB) caps each multipart body, which covers the
    // bundle, restore, logo and watermark uploads read with ReadFormAsync below.
    options.MultipartBodyLengthLimit = 512L * 1024 * 1024;
});
// Endpoints asking for IOracleSalesGateway receive the one PostgreSqlSalesGateway instance, shared
// for the app's lifetime.
builder.Services.AddSingleton<IOracleSalesGateway, PostgreSqlSalesGateway>();
builder.Services.AddSingleton<DalviVex.Api.Data.DesktopMigrationService>();
builder.Services.AddSingleton<DalviVex.Api.Data.DesktopLicenseService>();
builder.Services.AddSingleton<PlatformIntegrationService>();
builder.Services.AddSingleton<GoldPriceService>();
builder.Services.AddSingleton<ZatcaPhase2Service>();
builder.Services.AddSingleton<ZatcaSigningService>();
builder.Services.AddSingleton<ZatcaInvoiceXmlService>();
builder.Services.AddSingleton<EtaInvoiceService>();
builder.Services.AddSingleton<ZatcaSimulatorClient>();
builder.Services.AddSingleton<DebugEventLogger>();
builder.Services.AddSingleton<JewelrySaleOptionsService>();
builder.Services.AddSingleton<JewelryInvoiceLayoutService>();
builder.Services.AddSingleton<DatabaseBackupService>();
builder.Services.AddSingleton<ReportStorageCleanupService>();
builder.Services.AddSingleton<GoogleDriveBackupService>();
// AddHostedService<T>() with no factory builds its own instance, so the hosted
// DatabaseBackupService and ReportStorageCleanupService are separate objects from the singletons
// injected into endpoints. The Google Drive line instead passes a factory, so its hosted and
// injected services are the same instance.
builder.Services.AddHostedService<DatabaseBackupService>();
builder.Services.AddHostedService<GoogleDriveBackupService>(sp => sp.GetRequiredService<GoogleDriveBackupService>());
builder.Services.AddHostedService<ReportStorageCleanupService>();
builder.Services.AddCors(options =>
{
    options.AddPolicy("LocalFrontend", policy =>
        policy
            .SetIsOriginAllowed(origin =>
              {
                  // Origins that are not absolute URIs, such as the literal "null", are rejected.
                  if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri))
                  {
                      return false;
                  }

                  // Loopback is matched by host name only, so any port is accepted for these
                  // hosts.
                  var isLoopback = uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                                   uri.Host == "127.0.0.1" ||
                                   uri.Host == "::1";
                  // The Office hosts are accepted only on the scheme's default port. The Excel
                  // host family is matched for http, and the office and sharepoint families for
                  // https. A suffix like ".office.com" accepts any subdomain but not a look-alike
                  // such as "notoffice.com".
                  var isMicrosoftOfficialOrigin = uri.IsDefaultPort &&
                                                  ((string.Equals(uri.Scheme, "http", StringComparison.OrdinalIgnoreCase) &&
                                                    (uri.Host.Equals("excel.officeapps.live.com", StringComparison.OrdinalIgnoreCase) ||
                                                     uri.Host.EndsWith(".excel.officeapps.live.com", StringComparison.OrdinalIgnoreCase))) ||
                                                   (string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase) &&
                                                    (uri.Host.Equals("office.com", StringComparison.OrdinalIgnoreCase) ||
                                                     uri.Host.EndsWith(".office.com", StringComparison.OrdinalIgnoreCase) ||
                                                     uri.Host.EndsWith(".sharepoint.com", StringComparison.OrdinalIgnoreCase))));
                  // Only http and https origins pass, so other schemes are refused even on a
                  // loopback host.
                  return (uri.Scheme == Uri.UriSchemeHttp && (isLoopback || isMicrosoftOfficialOrigin)) ||
                         (uri.Scheme == Uri.UriSchemeHttps && (isLoopback || isMicrosoftOfficialOrigin));
              })
            .AllowAnyHeader()
            .AllowAnyMethod()
            .WithExposedHeaders("Content-Disposition"));
});

var installedRoot = AppPaths.GetRootDirectory();
// Persisting keys to this folder under a fixed application name lets payloads protected in one run
// still be unprotected after a restart. CreateDirectory does nothing when the folder already
// exists.
var protectionRoot = Path.Combine(installedRoot, "ProgramData", "DataProtection");
Directory.CreateDirectory(protectionRoot);
builder.Services
    .AddDataProtection()
    .SetApplicationName("DalviVex")
    .PersistKeysToFileSystem(new DirectoryInfo(protectionRoot));

var app = builder.Build();

app.Logger.LogInformation("DalviVex root: {Root}", installedRoot);
// Resolves the singleton registered above, the same instance the endpoints receive, not the
// separately built hosted-service instance.
var backupService = app.Services.GetRequiredService<DatabaseBackupService>();
try
{
    // A failed startup backup is logged as an error and the API still starts.
    backupService.CreateStartupBackup();
    app.Logger.LogInformation("DalviVex startup database backup completed.");
}
catch (Exception ex)
{
    app.Logger.LogError(ex, "DalviVex startup database backup failed: {Message}", ex.Message);
}
try
{
    // A failure here is only logged as a warning; startup continues.
    backupService.EnsurePostgreSqlAutostart();
}
catch (Exception ex)
{
    app.Logger.LogWarning(ex, "DalviVex PostgreSQL autostart was not completed: {Message}", ex.Message);
}

// ── Daily backup scheduler ──────────────────────────────────────────────
_ = Task.Run(async () =>
{
    // Seeds the last-run date from the persisted sync state, so a restart on a day that already
    // had a successful backup does not run another one. With no recorded success it starts at
    // DateTime.MinValue, so the first check runs a backup.
    var lastBackupDate = backupService.LoadSyncState().LastSuccessAt?.Date ?? DateTime.MinValue;
    // The loop has no cancellation and runs until the process exits. The catch block keeps one
    // failed iteration from ending it.
    while (true)
    {
        try
        {
            // The delay comes first, so the earliest scheduled backup starts about 15 minutes
            // after startup, and checks then repeat every 15 minutes.
            await Task.Delay(TimeSpan.FromMinutes(15));
            var now = DateTime.Now;
            if (now.Date > lastBackupDate)
            {
                // The date is recorded before the backup is awaited, so a backup that throws is
                // logged and not retried until the local date changes. Example: with the last
                // success on day D, the first check at 00:10 on D+1 runs the backup, and later
                // checks that day skip.
                lastBackupDate = now.Date;
                await backupService.CreateScheduledDailyBackupAsync(CancellationToken.None);
                app.Logger.LogInformation("DalviVex scheduled daily backup completed at {Time}", now);
            }
        }
        catch (Exception ex)
        {
            app.Logger.LogError(ex, "DalviVex scheduled daily backup failed: {Message}", ex.Message);
        }
    }
});

// UseCors runs first and answers valid preflights itself. The middleware below adds CORS and
// security headers by hand, including for the no-origin cases that the policy does not handle.
app.UseCors("LocalFrontend");
app.Use(async (context, next) =>
{
    var origin = context.Request.Headers.Origin.ToString();
    // True only when the variable exists and has at least two characters after trimming. A missing
    // variable gives null, which compares as false.
    var hasDalviVexApiKey = Environment.GetEnvironmentVariable("DALVIVEX_API_KEY")?.Trim().Length > 1;
    // Requests without an Origin header pass through untouched, with two exceptions: paths
    // containing "/erp/customers/", and, when the API key is set, the internal-invoice,
    // sales-invoice and sales-lookup routes. If Path.Value were null, the "== false" test is
    // false, so such a request continues to the header code.
    if (string.IsNullOrWhiteSpace(origin) &&
        context.Request.Path.Value?.Contains("/erp/customers/", StringComparison.OrdinalIgnoreCase) == false &&
        !(hasDalviVexApiKey &&
          (context.Request.Path.Value?.Contains("/erp/reports/internal-invoice", StringComparison.OrdinalIgnoreCase) == true ||
           context.Request.Path.Value?.Contains("/erp/sales/invoices/", StringComparison.OrdinalIgnoreCase) == true ||
           context.Request.Path.Value?.Contains("/erp/sales/lookups", StringComparison.OrdinalIgnoreCase) == true)))
    {
        await next();
        return;
    }

    var corsPolicy = await context.RequestServices.GetRequiredService<ICorsPolicyProvider>().GetPolicyAsync(context, "LocalFrontend");
    // A present origin that the LocalFrontend policy rejects gets no CORS headers. For the
    // no-origin cases that get here, this test is skipped and the headers are written with an
    // empty allowed origin.
    if (!string.IsNullOrWhiteSpace(origin) && corsPolicy?.IsOriginAllowed(origin) != true)
    {
        await next();
        return;
    }

    context.Response.Headers.AccessControlAllowOrigin = origin;
    context.Response.Headers.AccessControlAllowCredentials = "true";
    context.Response.Headers.AccessControlAllowMethods = "GET,POST,PUT,PATCH,DELETE,OPTIONS";
    // Echoes whatever headers the preflight asked for, matching the policy's AllowAnyHeader.
    context.Response.Headers.AccessControlAllowHeaders = context.Request.Headers.AccessControlRequestHeaders.ToString();
    context.Response.Headers["Access-Control-Expose-Headers"] = "Content-Disposition";
    context.Response.Headers["X-Content-Type-Options"] = "nosniff";
    context.Response.Headers["X-Frame-Options"] = "DENY";
    context.Response.Headers["Referrer-Policy"] = "no-referrer";

    // Any OPTIONS request that reaches this point is answered with 204 and goes no further, so it
    // never reaches the license gate or an endpoint.
    if (HttpMethods.IsOptions(context.Request.Method))
    {
        context.Response.StatusCode = StatusCodes.Status204NoContent;
        return;
    }

    await next();
});

// Resolved once at startup; the middleware below captures this singleton.
var desktopLicenseService = app.Services.GetRequiredService<DalviVex.Api.Data.DesktopLicenseService>();

app.Use(async (context, next) =>
{
    // Trailing slashes are trimmed and matching uses EndsWith, so "/api/erp/health/" and any path
    // ending in one of these segments counts as public. qr-unlock is public only for POST; other
    // methods on it must pass the license check.
    var path = context.Request.Path.Value?.TrimEnd('/') ?? string.Empty;
    var isPublicLicensePath =
        path.EndsWith("/health", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith("/auth/login", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith("/desktop/status", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith("/desktop/control", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith("/desktop/logout", StringComparison.OrdinalIgnoreCase) ||
        (path.EndsWith("/security/qr-unlock", StringComparison.OrdinalIgnoreCase) && HttpMethods.IsPost(context.Request.Method));

    if (!isPublicLicensePath)
    {
        // Every other path needs a usable license. When the check returns false, the request ends
        // with 403 and the DESKTOP_LICENSE_REQUIRED code, and the CORS headers set earlier stay on
        // that response.
        var allowed = await desktopLicenseService.EnsureCanUseAsync(CancellationToken.None);
        if (!allowed)
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(new ErrorResponse("DESKTOP_LICENSE_REQUIRED"));
            return;
        }
    }
    else
    {
        // Public paths skip the license check but still give the license service a chance to run
        // its scheduled backup.
        await desktopLicenseService.EnsureScheduledBackupAsync(CancellationToken.None);
    }

    // Replaces the X-Frame-Options value written by the previous middleware for requests that
    // reach this point. The frame-ancestors list lets the Office hosts from the CORS policy embed
    // the app.
    context.Response.Headers["X-Frame-Options"] = "ALLOWALL";
    context.Response.Headers.Remove("Content-Security-Policy");
    context.Response.Headers["Content-Security-Policy"] = "frame-src 'self' https://accounting.customer.example https://demo-portal.vendor.example https://fatoora.zatca.gov.sa; frame-ancestors 'self' https://excel.officeapps.live.com https://*.excel.officeapps.live.com https://office.com https://*.office.com https://*.sharepoint.com";
    await next();
});

// Public through the license gate; the UTC timestamp shows the server answered at that moment.
app.MapGet("/api/erp/health", () => Results.Ok(new { status = "ok", checkedAtUtc = DateTime.UtcNow }));
// Client-side log entries are written through the singleton DebugEventLogger, and the reply is a
// fixed saved flag.
app.MapPost("/api/erp/app/log", async (AppLogEntry entry, DebugEventLogger logger, CancellationToken ct) =>
{
    await logger.WriteAsync(entry, ct);
    return Results.Ok(new { saved = true });
});

// requestCode and unlockCode bind from the query string as required values. A request missing
// either gets 400 from binding before the service runs.
app.MapGet("/api/erp/desktop/migration/preview", async (
    string requestCode,
    string unlockCode,
    DalviVex.Api.Data.DesktopMigrationService migration,
    CancellationToken ct) => Results.Ok(await migration.GetPreviewAsync(requestCode, unlockCode, ct)));

app.MapPost("/api/erp/desktop/migration/request", async (
    DalviVex.Api.Data.DesktopMigrationRequest request,
    DalviVex.Api.Data.DesktopMigrationService migration,
    CancellationToken ct) => Results.Ok(await migration.RequestAsync(request, ct)));

app.MapPost("/api/erp/desktop/migration/bundle/request", async (
    DalviVex.Api.Data.DesktopMigrationBundleRequest request,
    DalviVex.Api.Data.DesktopMigrationService migration,
    CancellationToken ct) => Results.Ok(await migration.CreateBundleAsync(request, ct)));

app.MapGet("/api/erp/desktop/migration/bundle/download", (
    string fileName,
    DalviVex.Api.Data.DesktopMigrationService migration) =>
{
    // The service turns the client-supplied name into a full path, and the same name is sent back
    // as the download file name.
    var path = migration.ResolveBundle(fileName);
    return Results.File(path, "application/octet-stream", fileName);
});

app.MapPost("/api/erp/desktop/migration/bundle/restore", async (
    HttpRequest request,
    DalviVex.Api.Data.DesktopMigrationService migration,
    CancellationToken ct) =>
{
    // Non-multipart requests are refused before ReadFormAsync, which throws on them.
    if (!request.HasFormContentType)
    {
        return Results.BadRequest(new ErrorResponse("SESSION_MULTIPART_REQUIRED"));
    }

    var form = await request.ReadFormAsync(ct);
    // A missing unlockCode field becomes an empty string and is passed on as such.
    var unlockCode = form["unlockCode"].ToString();
    // Only a file in the "file" field counts, and a zero-byte upload is refused the same way as a
    // missing one.
    var file = form.Files.GetFile("file");
    if (file is null || file.Length == 0)
    {
        return Results.BadRequest(new ErrorResponse("SESSION_FILE_REQUIRED"));
    }

    // The upload stream stays open until RestoreBundleAsync completes and is disposed afterwards.
    await using var input = file.OpenReadStream();
    return Results.Ok(await migration.RestoreBundleAsync(unlockCode, file.FileName, input, ct));
});

// ── Desktop License endpoints ──────────────────────────────

app.MapGet("/api/erp/desktop/status", async (
    DalviVex.Api.Data.DesktopLicenseService license,
    CancellationToken ct) =>
{
    // Public path, so it answers even when the license check would fail.
    var status = await license.GetStatusAsync(ct);
    return Results.Ok(status);
});

app.MapPost("/api/erp/desktop/control", async (
    DalviVex.Api.Data.DesktopLicenseControlRequest request,
    DalviVex.Api.Data.DesktopLicenseService license,
    CancellationToken ct) =>
{
    // The response is a fixed ok flag; exceptions thrown by HandleControlAsync are not caught
    // here.
    await license.HandleControlAsync(request, ct);
    return Results.Ok(new { ok = true });
});

app.MapPost("/api/erp/desktop/logout", async (
    DalviVex.Api.Data.DesktopLicenseService license,
    CancellationToken ct) =>
{
    await license.LogoutAsync(ct);
    return Results.Ok(new { ok = true });
});

app.MapPost("/api/erp/security/qr-unlock", async (
    DalviVex.Api.Data.DesktopLicenseUnlockRequest request,
    DalviVex.Api.Data.DesktopLicenseService license,
    CancellationToken ct) =>
{
    // Public only for POST; returns the status the service computes after verifying the request.
    var status = await license.VerifyAndUnlockAsync(request, ct);
    return Results.Ok(status);
});

// ── Database backup & restore (direct Program HTTP) ────────

app.MapGet("/api/erp/database/backups/status", async (long userNo, DatabaseBackupService backups, GoogleDriveBackupService cloud, CancellationToken ct) =>
{
    // The owner check is awaited before settings or drive status are read, so anything it throws
    // ends the request.
    await backups.EnsureOwnerAsync(userNo, ct);
    return Results.Ok(new { settings = backups.LoadSettings(), drive = cloud.GetStatus() });
});

app.MapGet("/api/erp/database/backups/settings", async (long userNo, DatabaseBackupService backups, CancellationToken ct) =>
{
    await backups.EnsureOwnerAsync(userNo, ct);
    return Results.Ok(backups.LoadSettings());
});

app.MapPut("/api/erp/database/backups/settings", async (
    DatabaseBackupSettings body,
    DatabaseBackupService backups,
    CancellationToken ct) =>
{
    var saved = await backups.SaveSettingsAsync(body, ct);
    return Results.Ok(saved);
});

app.MapPost("/api/erp/reports/cleanup", async (
    long userNo,
    DatabaseBackupService backups,
    ReportStorageCleanupService cleanup,
    CancellationToken ct) =>
{
    // The same owner check as the backup routes runs before cleanup starts.
    await backups.EnsureOwnerAsync(userNo, ct);
    return Results.Ok(await cleanup.CleanupAsync(ct));
});

app.MapGet("/api/erp/database/drive/status", async (HttpContext context, long userNo, DatabaseBackupService backups, GoogleDriveBackupService drive, CancellationToken ct) =>
{
    // Each Drive route first requires a local request. All except the authorization callback then
    // run the owner check.
    GoogleDriveBackupService.EnsureLocalRequest(context);
    await backups.EnsureOwnerAsync(userNo, ct);
    return Results.Ok(drive.GetStatus());
});

app.MapPost("/api/erp/database/drive/connect", async (
    HttpContext context,
    GoogleDriveConnectRequest body,
    DatabaseBackupService backups,
    GoogleDriveBackupService drive,
    CancellationToken ct) =>
{
    GoogleDriveBackupService.EnsureLocalRequest(context);
    await backups.EnsureOwnerAsync(body.UserNo, ct);
    // The recovery passphrase from the body goes straight to BeginConnect, whose result is
    // returned as-is.
    return Results.Ok(drive.BeginConnect(body.RecoveryPassphrase));
});

app.MapGet("/api/erp/database/drive/callback", async (HttpContext context, GoogleDriveBackupService drive, CancellationToken ct) =>
{
    GoogleDriveBackupService.EnsureLocalRequest(context);
    // The state, code and error query values become empty strings when absent. The service builds
    // an HTML page, which is returned as the response body.
    var response = await drive.CompleteConnectAsync(context.Request.Query["state"].ToString(), context.Request.Query["code"].ToString(), context.Request.Query["error"].ToString(), ct);
    return Results.Content(response, "text/html; charset=utf-8");
});

app.MapPost("/api/erp/database/drive/upload", async (
    HttpContext context,
    DatabaseBackupRequest body,
    DatabaseBackupService backups,
    GoogleDriveBackupService drive,
    CancellationToken ct) =>
{
    GoogleDriveBackupService.EnsureLocalRequest(context);
    await backups.EnsureOwnerAsync(body.UserNo, ct);
    // The owner check uses UserNo from the body, then every pending upload is handed to the Drive
    // service.
    return Results.Ok(await drive.UploadPendingAsync(ct));
});

app.MapGet("/api/erp/database/drive/files", async (
    HttpContext context,
    long userNo,
    DatabaseBackupService backups,
    GoogleDriveBackupService drive,
    CancellationToken ct) =>
{
    GoogleDriveBackupService.EnsureLocalRequest(context);
    await backups.EnsureOwnerAsync(userNo, ct);
    return Results.Ok(await drive.ListCloudFilesAsync(ct));
});

app.MapPost("/api/erp/database/drive/recover", async (
    HttpContext context,
    GoogleDriveRecoverRequest body,
    DatabaseBackupService backups,
    GoogleDriveBackupService drive,
    CancellationToken ct) =>
{
    GoogleDriveBackupService.EnsureLocalRequest(context);
    await backups.EnsureOwnerAsync(body.UserNo, ct);
    // The FileId from the body selects which cloud file RecoverAsync restores.
    return Results.Ok(await drive.RecoverAsync(body.FileId, ct));
});

app.MapPost("/api/erp/database/drive/disconnect", async (
    HttpContext context,
    DatabaseBackupRequest body,
    DatabaseBackupService backups,
    GoogleDriveBackupService drive,
    CancellationToken ct) =>
{
    GoogleDriveBackupService.EnsureLocalRequest(context);
    await backups.EnsureOwnerAsync(body.UserNo, ct);
    // Returns the status read after disconnecting, so the client sees the post-disconnect state.
    await drive.DisconnectAsync(ct);
    return Results.Ok(drive.GetStatus());
});

app.MapPost("/api/erp/database/backups/create", async (
  DatabaseBackupRequest body,
  DatabaseBackupService backups,
  CancellationToken ct) =>
{
    // The request body, including its UserNo, is handed to CreateAsync unchanged.
    var backup = await backups.CreateAsync(body, ct);
    return Results.Ok(backup);
});

app.MapPost("/api/erp/database/restore/request", async (
    HttpRequest request,
    DatabaseBackupService backups,
    CancellationToken ct) =>
{
    if (!request.HasFormContentType) return Results.BadRequest(new { error = "RESTORE_MULTIPART_REQUIRED" });
    var form = await request.ReadFormAsync(ct);
    // userNo must parse as a long from the form; a missing field or a value like "abc" gives
    // RESTORE_USER_REQUIRED.
    if (!long.TryParse(form["userNo"], out var userNo)) return Results.BadRequest(new { error = "RESTORE_USER_REQUIRED" });
    var file = form.Files.GetFile("file");
    if (file is null || file.Length == 0) return Results.BadRequest(new { error = "RESTORE_FILE_REQUIRED" });
    await using var input = file.OpenReadStream();
    // First step of a restore: the user number, file name and uploaded stream go to
    // RequestRestoreAsync, and its result is returned.
    var result = await backups.RequestRestoreAsync(userNo, file.FileName, input, ct);
    return Results.Ok(result);
});

app.MapPost("/api/erp/database/restore", async (
    HttpRequest request,
    DatabaseBackupService backups,
    CancellationToken ct) =>
{
    if (!request.HasFormContentType) return Results.BadRequest(new { error = "RESTORE_MULTIPART_REQUIRED" });
    var form = await request.ReadFormAsync(ct);
    if (!long.TryParse(form["userNo"], out var userNo)) return Results.BadRequest(new { error = "RESTORE_USER_REQUIRED" });
    // Second step: requestCode and unlockCode come from the form, and absent fields become empty
    // strings before RestoreAsync sees them.
    var requestCode = form["requestCode"].ToString();
    var unlockCode = form["unlockCode"].ToString();
    var file = form.Files.GetFile("file");
    if (file is null || file.Length == 0) return Results.BadRequest(new { error = "RESTORE_FILE_REQUIRED" });
    await using var input = file.OpenReadStream();
    var backup = await backups.RestoreAsync(userNo, requestCode, unlockCode, file.FileName, input, ct);
    return Results.Ok(backup);
});


app.MapPost("/api/erp/restore-postgresql/inspect", async (
    PostgreSqlRescueDirectoryRequest body,
    DatabaseBackupService backups,
    CancellationToken ct) =>
{
    // Lists candidates the service finds in the directory given in the body, for the given user.
    var candidates = await backups.InspectRescueDirectoryAsync(body.UserNo, body.Directory, ct);
    return Results.Ok(candidates);
});

app.MapPost("/api/erp/restore-postgresql", async (
    PostgreSqlRescueDirectoryRequest body,
    DatabaseBackupService backups,
    CancellationToken ct) =>
{
    // A null Fingerprint is sent as an empty string, so the service never receives null for it.
    var result = await backups.CreateRescueBackupAsync(body.UserNo, body.Directory, body.Fingerprint ?? string.Empty, ct);
    return Results.Ok(result);
});

app.MapGet("/api/erp/database/backups/download/{fileName}", async (
    string fileName,
    long userNo,
    DatabaseBackupService backups,
  CancellationToken ct) =>
{
    await backups.EnsureOwnerAsync(userNo, ct);
    var path = backups.ResolveDownload(fileName);
    // Range processing lets clients resume or fetch part of a large backup file.
    return Results.File(path, "application/octet-stream", fileName, enableRangeProcessing: true);
});

app.MapGet("/api/erp/invoice-report-settings", async (IOracleSalesGateway gateway, CancellationToken ct) =>
{
    var settings = await gateway.GetInvoiceReportSettingsAsync(ct);
    return Results.Ok(settings);
});

app.MapGet("/api/erp/jewelry-sale-options", async (JewelrySaleOptionsService options, CancellationToken ct) =>
{
    var values = await options.ReadAsync(ct);
    return Results.Ok(values);
});

app.MapPost("/api/erp/jewelry-sale-options", async (
    JewelrySaleOptionsSaveRequest request,
    JewelrySaleOptionsService options,
    CancellationToken ct) =>
{
    await options.SaveAsync(request, ct);
    // Re-reads after saving, so the response shows the stored values rather than echoing the
    // request.
    var values = await options.ReadAsync(ct);
    return Results.Ok(values);
});

app.MapGet("/api/erp/invoice-layout", async (JewelryInvoiceLayoutService layouts, CancellationToken ct) =>
{
    var layout = await layouts.ReadAsync(ct);
    // The layout is wrapped in an object with a Layout property; the POST below returns the same
    // shape.
    return Results.Ok(new { Layout = layout });
});

app.MapPost("/api/erp/invoice-layout", async (
    JewelryInvoiceLayoutSaveRequest request,
    JewelryInvoiceLayoutService layouts,
    CancellationToken ct) =>
{
    var layout = await layouts.SaveAsync(request, ct);
    return Results.Ok(new { Layout = layout });
});

app.MapGet("/api/erp/invoice-report-options", async (IOracleSalesGateway gateway, CancellationToken ct) =>
{
    var options = await gateway.GetInvoiceReportOptionsAsync(ct);
    return Results.Ok(options);
});

app.MapPost("/api/erp/invoice-report-settings", async (
    InvoiceReportSettingsSaveRequest request,
    IOracleSalesGateway gateway,
    PlatformIntegrationService platform,
    CancellationToken ct) =>
{
    // The "admin.settings" permission check comes before saving, and normalization runs after it.
    // The response holds what SaveInvoiceReportSettingsAsync returned, not a reread.
    await platform.EnsureCanCreateAsync(ct, "admin.settings");
    var saved = await gateway.SaveInvoiceReportSettingsAsync(request, ct);
    await gateway.NormalizeInvoiceReportSettingsAsync(ct);
    return Results.Ok(saved);
});

app.MapGet("/api/erp/zatca-errors", async (
    string? query,
    IOracleSalesGateway gateway,
    CancellationToken ct) =>
{
    // query is optional and is null when absent.
    var rows = await gateway.GetZatcaErrorsAsync(query, ct);
    return Results.Ok(rows);
});

app.MapGet("/api/erp/invoice-logo", async (IOracleSalesGateway gateway, CancellationToken ct) =>
{
    var bytes = await gateway.GetCompanyLogoAsync(ct);
    // A null result maps to 404, and stored bytes are served with the image/png type.
    return bytes is null ? Results.NotFound() : Results.File(bytes, "image/png");
});

app.MapPost("/api/erp/invoice-logo", async (
    HttpRequest request,
    IOracleSalesGateway gateway,
    CancellationToken ct) =>
{
    if (!request.HasFormContentType) return Results.BadRequest();
    var form = await request.ReadFormAsync(ct);
    // Takes the first uploaded file whatever its field name. It is buffered fully in memory,
    // within the 512 MiB multipart limit, and the bytes are passed to the gateway.
    var file = form.Files.FirstOrDefault();
    if (file is null) return Results.BadRequest();

    await using var stream = file.OpenReadStream();
    using var memory = new MemoryStream();
    await stream.CopyToAsync(memory, ct);
    await gateway.SaveCompanyLogoAsync(memory.ToArray(), ct);
    return Results.Ok(new { saved = true });
});

app.MapGet("/api/erp/invoice-watermark", async (IOracleSalesGateway gateway, CancellationToken ct) =>
{
    var bytes = await gateway.GetInvoiceWatermarkAsync(ct);
    return bytes is null ? Results.NotFound() : Results.File(bytes, "image/png");
});

app.MapPost("/api/erp/invoice-watermark", async (
    HttpRequest request,
    IOracleSalesGateway gateway,
    CancellationToken ct) =>
{
    if (!request.HasFormContentType) return Results.BadRequest();
    var form = await request.ReadFormAsync(ct);
    // Same handling as the logo upload: first file, fully buffered, then handed to the gateway.
    var file = form.Files.FirstOrDefault();
    if (file is null) return Results.BadRequest();

    await using var stream = file.OpenReadStream();
    using var memory = new MemoryStream();
    await stream.CopyToAsync(memory, ct);
    await gateway.SaveInvoiceWatermarkAsync(memory.ToArray(), ct);
    return Results.Ok(new { saved = true });
});

app.MapDelete("/api/erp/invoice-watermark", async (IOracleSalesGateway gateway, CancellationToken ct) =>
{
    await gateway.DeleteInvoiceWatermarkAsync(ct);
    // Returns 204 once the delete call completes without throwing.
    return Results.NoContent();
});

app.MapGet("/api/erp/users", async (long actorUserNo, string? query, IOracleSalesGateway gateway, CancellationToken ct) =>
{
    // actorUserNo is a required query value; query is optional.
    var users = await gateway.GetUsersAsync(actorUserNo, query, ct);
    return Results.Ok(users);
});

app.MapGet("/api/erp/users/manage", async (long actorUserNo, IOracleSalesGateway gateway, CancellationToken ct) =>
{
    var setup = await gateway.GetUserAdminSetupAsync(actorUserNo, ct);
    return Results.Ok(setup);
});

app.MapPost("/api/erp/users/manage", async (
    UserAdminSaveRequest request,
    IOracleSalesGateway gateway,
    PlatformIntegrationService platform,
    CancellationToken ct) =>
{
    await platform.EnsureCanCreateAsync(ct, "admin.users");
    // Limits are checked only when creating a user (no UserNo), so edits skip them. The USERS
    // check gets the count of non-deleted users before the new one is added.
    if (!request.UserNo.HasValue)
    {
        var existingUsers = (await gateway.GetUsersAsync(request.ActorUserNo, null, ct))
            .Where(x => !x.Deleted)
            .ToList();
        await platform.EnsureResourceLimitAsync("USERS", existingUsers.Count, ct);
        // A branch counts as new only when no non-deleted user has it; BRANCHES is then checked
        // with the number of distinct positive branches. Example: with users in branches 1, 1 and
        // 2, a request for branch 3 checks BRANCHES against 2, and a request for branch 2 skips
        // the check.
        if (request.BranchNo > 0 && existingUsers.All(x => x.BranchNo != request.BranchNo))
        {
            await platform.EnsureResourceLimitAsync("BRANCHES", existingUsers.Where(x => x.BranchNo > 0).Select(x => x.BranchNo).Distinct().Count(), ct);
        }
    }

    var saved = await gateway.SaveUserAsync(request, ct);
    // The branch is set in a separate call using the saved user number, which is how a newly
    // created user gets a branch. The response copies the requested BranchNo onto the saved
    // record.
    await gateway.SetUserBranchAsync(request.ActorUserNo, saved.UserNo, request.BranchNo, ct);
    return Results.Ok(saved with { BranchNo = request.BranchNo });
});

app.MapPost("/api/erp/users/password", async (
    PasswordChangeRequest request,
    IOracleSalesGateway gateway,
    CancellationToken ct) =>
{
    await gateway.ChangePasswordAsync(request, ct);
    return Results.Ok(new { success = true });
});

app.MapGet("/api/erp/users/{userNo:long}/permissions", async (
    long userNo,
    long actorUserNo,
    IOracleSalesGateway gateway,
    CancellationToken ct) =>
{
    // Both the acting user from the query and the target user from the route go to the gateway.
    var permissions = await gateway.GetUserPermissionsAsync(actorUserNo, userNo, ct);
    return Results.Ok(permissions);
});

app.MapPost("/api/erp/users/{userNo:long}/permissions", async (
    long userNo,
    UserPermissionsSaveRequest request,
    IOracleSalesGateway gateway,
    PlatformIntegrationService platform,
    CancellationToken ct) =>
{
    await platform.EnsureCanCreateAsync(ct, "admin.users");
    // The user number from the route replaces any UserNo sent in the body.
    await gateway.SaveUserPermissionsAsync(request with { UserNo = userNo }, ct);
    return Results.Ok(new { saved = true });
});

app.MapGet("/api/erp/sales-rep-groups", async (long actorUserNo, IOracleSalesGateway gateway, CancellationToken ct) =>
{
    var setup = await gateway.GetSalesRepGroupsAsync(actorUserNo, ct);
    return Results.Ok(setup);
});

app.MapPost("/api/erp/sales-rep-groups", async (
    SalesRepGroupsSaveRequest request,
    IOracleSalesGateway gateway,
    PlatformIntegrationService platform,
    CancellationToken ct) =>
{
    // Rep-group changes use the same "admin.users" permission as user management.
    await platform.EnsureCanCreateAsync(ct, "admin.users");
    var setup = await gateway.SaveSalesRepGroupsAsync(request, ct);
    return Results.Ok(setup);
});

// Blocks until the host shuts down. The backup loop is not tied to the host and stops only when
// the process ends.
app.Run();
