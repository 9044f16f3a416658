/*
 * Runs the database backup service end to end against real PostgreSQL test databases. A manual
 * backup is made, listed and fed into a restore on a second database. The automatic worker is
 * started around its scheduled minute. Backups are encrypted, uploaded to a local Drive server,
 * listed and recovered. GoogleDriveStub is a class fixture that starts the Python Drive server on
 * a free port with its own temporary folder. PlatformStub supplies the platform URL that the
 * restore asks for approval. Each test builds its services from Settings, which points every
 * Google endpoint at the local server. Dispose removes the settings files under App_Data and the
 * backup folder.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DalviVex.Api.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace DalviVex.Api.Tests;

// Starts stubs/google_drive_server.py (Google's sign-in and Drive's file store) on a free port, its files in a temporary folder.
public sealed class GoogleDriveStub : IDisposable
{
    /// <summary>
    /// Kept so Dispose can kill the server process and release it.
    /// </summary>
    private readonly Process process;
    /// <summary>
    /// Url is fixed once, from a port that FreePort reports free. The constructor reads the port
    /// back out of Url, so the server listens exactly where Url points.
    /// </summary>
    public string Url { get; } = $"http://127.0.0.1:{PlatformIntegrationServiceTests.FreePort()}";
    /// <summary>
    /// The server keeps uploaded files here. The Drive test reads a remote file's bytes from this
    /// folder by the file's id.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("pritezo-drive-").FullName;

    /// <summary>
    /// Property initializers run before this body, so Url and Folder already hold their values when
    /// the server is started with that port and folder.
    /// </summary>
    public GoogleDriveStub() => process = StubProcess.Start("google_drive_server.py", new Uri(Url).Port, Folder);

    public void Dispose()
    {
        // The server is killed before Folder is deleted. The recursive delete then removes any
        // files the server stored.
        process.Kill();
        process.Dispose();
        Directory.Delete(Folder, true);
    }
}

// The backup settings and the Drive connection are files in App_Data beside the tests, so these run one after another.
public sealed class DatabaseBackupTests(PlatformStub platform, GoogleDriveStub drive) : IClassFixture<PlatformStub>, IClassFixture<GoogleDriveStub>, IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own backup folder, which
    /// Dispose deletes.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("pritezo-backups-").FullName;

    /// <summary>
    /// In-memory configuration for one database: its connection string, the PostgreSQL 15 bin
    /// directory and this test's backup folder. Every Google endpoint (auth, token, API) is pointed
    /// at the local Drive server, so the Drive flow never leaves the machine.
    /// </summary>
    private IConfiguration Settings(TestDatabase database) => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["PostgreSQL:ConnectionString"] = database.ConnectionString,
        ["PostgreSQL:BinDirectory"] = "/usr/lib/postgresql/15/bin",
        ["Backup:Directory"] = folder,
        ["GoogleDrive:ClientId"] = "pritezo-test",
        ["GoogleDrive:ClientSecret"] = "placeholder",
        ["GoogleDrive:AuthBaseUrl"] = drive.Url,
        ["GoogleDrive:TokenUrl"] = drive.Url + "/token",
        ["GoogleDrive:ApiBaseUrl"] = drive.Url,
    }).Build();

    /// <summary>
    /// Builds a new service on each call. The platform client comes from
    /// PlatformIntegrationServiceTests.Service with the platform fixture's URL.
    /// </summary>
    private DatabaseBackupService Backups(TestDatabase database) =>
        new(Settings(database), NullLogger<DatabaseBackupService>.Instance, PlatformIntegrationServiceTests.Service(platform.Url));

    /// <summary>
    /// Reads the name of user number 1, or overwrites it when set is given. The UPDATE uses
    /// RETURNING, so both branches hand the name back through ExecuteScalarAsync. With set null,
    /// the parameter is bound to an empty string that the SELECT does not use.
    /// </summary>
    private static async Task<string?> ManagerNameAsync(TestDatabase database, string? set = null)
    {
        await using var cn = new NpgsqlConnection(database.ConnectionString);
        await cn.OpenAsync();
        await using var cmd = new NpgsqlCommand(set is null ? "SELECT u_name FROM users WHERE us_no = 1" : "UPDATE users SET u_name = @n WHERE us_no = 1 RETURNING u_name", cn);
        cmd.Parameters.AddWithValue("n", set ?? "");
        // Gives null when no row matches.
        return (string?)await cmd.ExecuteScalarAsync();
    }

    [Fact]
    public async Task Backup_is_made_and_listed_then_restored_into_a_fresh_database_only_after_approval()
    {
        // There are two separate databases: the source is backed up and the target receives the
        // restore. A changed manager name then shows whose data the target holds.
        await using var source = await TestDatabase.CreateAsync();
        await using var target = await TestDatabase.CreateAsync();
        // Marks the source with a distinct manager name. The target keeps its seeded name until a
        // dump is restored into it.
        await ManagerNameAsync(source, "مدير النسخة");
        var backups = Backups(source);
        // Points the settings at this test's folder. The flag that the automatic test sets to true
        // is false here, so no scheduled backup interferes.
        await backups.SaveSettingsAsync(new DatabaseBackupSettings(folder, false, "02:00", 10, 1), default);

        // The listed entry must match the made backup by file name and SHA-256. The name starts
        // with PRITEZO- followed by the test database's name.
        var made = await backups.CreateAsync(new DatabaseBackupRequest(1), default);
        var listed = Assert.Single(await backups.ListAsync(default));
        Assert.Equal((made.FileName, made.Sha256), (listed.FileName, listed.Sha256));
        Assert.StartsWith("PRITEZO-pritezo_t_", made.FileName);
        // Turns the listed file name into a path on disk. That path is used both as the upload
        // stream and as the dump copied later.
        var file = backups.ResolveDownload(made.FileName);

        // Refused: the platform stand-in approves no restore, and only a manager may ask.
        var restores = Backups(target);
        await using (var upload = File.OpenRead(file))
        {
            // The returned hash is compared in lower case, so made.Sha256 may come back in another
            // case.
            var request = await restores.RequestRestoreAsync(1, made.FileName, upload, default);
            Assert.Equal(made.Sha256.ToLowerInvariant(), request.BackupSha256);
            // The previous call read the stream, so rewinding lets the next call read the whole
            // file again.
            upload.Position = 0;
            // With manager user 1 and the request code, the refusal message starts with the Arabic
            // text, then PRITEZO- and the target's database name.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => restores.RestoreAsync(1, request.RequestCode, "UNLOCK", made.FileName, upload, default));
            Assert.StartsWith("تعذر استعادة قاعدة البيانات. أُبقيت نسخة الأمان PRITEZO-" + new NpgsqlConnectionStringBuilder(target.ConnectionString).Database, refused.Message);
            upload.Position = 0;
            // User 7 gets UnauthorizedAccessException rather than the platform's refusal.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => restores.RestoreAsync(7, request.RequestCode, "UNLOCK", made.FileName, upload, default));
        }
        // Neither refused attempt changed the target: it still holds its seeded manager name.
        Assert.Equal("مدير النظام", await ManagerNameAsync(target));

        // Approved: the step RestoreAsync takes once the platform has authorized the file.
        var dump = Path.Combine(folder, "approved.backup");
        // A copy under its own name, so the listed backup is not the file handed to the restore
        // step.
        File.Copy(file, dump);
        await restores.RestoreDumpAsync(dump, default);
        // The target now holds the source's manager name, so the dump carried the source data.
        Assert.Equal("مدير النسخة", await ManagerNameAsync(target));
    }

    [Fact]
    public async Task Automatic_backup_is_made_at_its_set_time_and_not_at_another()
    {
        await using var database = await TestDatabase.CreateAsync();
        var backups = Backups(database);
        // Keeps clear of the minute boundary. After second 45 it waits into the next minute: at
        // hh:mm:50 it waits 61 − 50 = 11 s, reaching second 01. The minute captured in set then
        // stays the current one while the worker runs.
        if (DateTime.Now.Second > 45) await Task.Delay(TimeSpan.FromSeconds(61 - DateTime.Now.Second));
        var now = DateTime.Now;
        // A time three hours away, which cannot match the current minute during the test.
        var other = now.AddHours(3).ToString("HH:mm", CultureInfo.InvariantCulture);
        var set = now.ToString("HH:mm", CultureInfo.InvariantCulture);

        // The last argument lists the run times. With only other in it, the worker must make
        // nothing during the 1.5 second wait.
        await backups.SaveSettingsAsync(new DatabaseBackupSettings(folder, true, other, 10, 1, [other]), default);
        var waiting = new AutomaticDatabaseBackupWorker(backups, NullLogger<AutomaticDatabaseBackupWorker>.Instance);
        await waiting.StartAsync(default);
        await Task.Delay(1500);
        await waiting.StopAsync(default);
        // An empty folder shows the worker did not run at a time missing from the list.
        Assert.Empty(await backups.ListAsync(default));

        // Adding the current minute to the list makes the worker due now.
        await backups.SaveSettingsAsync(new DatabaseBackupSettings(folder, true, other, 10, 1, [other, set]), default);
        // A fresh worker is needed because the first one was already stopped.
        var worker = new AutomaticDatabaseBackupWorker(backups, NullLogger<AutomaticDatabaseBackupWorker>.Instance);
        await worker.StartAsync(default);
        // Polls every half second for up to 60 tries, about 30 seconds, and stops as soon as one
        // backup is listed.
        for (var tries = 0; tries < 60 && (await backups.ListAsync(default)).Count == 0; tries++) await Task.Delay(500);
        await worker.StopAsync(default);
        // Exactly one backup exists, and its name holds yyyyMMdd-HHmm of the minute captured
        // before the worker started.
        Assert.Contains(now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture), Assert.Single(await backups.ListAsync(default)).FileName);
    }

    [Fact]
    public async Task Backup_is_uploaded_to_drive_listed_and_recovered()
    {
        await using var database = await TestDatabase.CreateAsync();
        var backups = Backups(database);
        await backups.SaveSettingsAsync(new DatabaseBackupSettings(folder, false, "02:00", 10, 1), default);
        var services = new ServiceCollection();
        // AddHttpClient registers IHttpClientFactory, with a client named GoogleDriveBackup.
        services.AddHttpClient("GoogleDriveBackup");
        // EphemeralDataProtectionProvider keeps its keys in memory only, so anything it protects
        // can be unprotected only within this process.
        var cloud = new GoogleDriveBackupService(Settings(database), services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>(),
            new EphemeralDataProtectionProvider(), backups, NullLogger<GoogleDriveBackupService>.Instance);
        var context = new DefaultHttpContext { Request = { Scheme = "http", Host = new HostString("127.0.0.1:5080") } };

        // Sign-in: the browser follows the authorization URL, Google's stand-in sends it back with a code.
        var connect = await cloud.CreateConnectionUrlAsync(new GoogleDriveConnectRequest(1, "عبارة الاسترداد"), context, default);
        // Redirects are not followed, so the 302 and its Location back to the API callback can be
        // inspected.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var signIn = await browser.GetAsync(connect.AuthorizationUrl);
        Assert.Equal(HttpStatusCode.Found, signIn.StatusCode);
        Assert.StartsWith("http://127.0.0.1:5080/api/erp/system/database-backups/google-drive/callback?", signIn.Headers.Location!.ToString());
        // Only the query of the Location is copied into a new context, as the browser would bring
        // it, with no authentication set.
        var callback = new DefaultHttpContext { Request = { QueryString = new QueryString(signIn.Headers.Location.Query) } };
        // The callback answers with content text holding the Arabic success phrase. The settings
        // for user 1 then report Connected.
        Assert.Contains("تم ربط", Assert.IsType<ContentHttpResult>(await cloud.CompleteConnectionResultAsync(callback, default)).ResponseContent);
        Assert.True((await cloud.GetSettingsAsync(1, default)).Connected);

        var made = await backups.CreateAsync(new DatabaseBackupRequest(1), default);
        // Uploading gives the backup's name plus .enc, one uploaded file and no error.
        var status = await cloud.UploadAsync(new DatabaseBackupRequest(1), context, default);
        Assert.Equal((made.FileName + ".enc", 1, null), (status.LastUploadedFile, status.UploadedCount, status.LastError));
        var remote = Assert.Single(await cloud.ListRemoteFilesAsync(1, context, default));
        Assert.Equal(made.FileName + ".enc", remote.Name);
        // The server stores each file under its id in its folder. The stored byte length must
        // equal the size reported in the listing.
        var stored = File.ReadAllBytes(Path.Combine(drive.Folder, remote.Id));
        Assert.Equal(stored.Length, remote.SizeBytes);
        // The stored bytes differ from the local backup, so what reached Drive is not the plain
        // dump.
        Assert.NotEqual(File.ReadAllBytes(backups.ResolveDownload(made.FileName)), stored);

        // Recovery brings the remote file back into the local folder under a name containing
        // -cloud-. Its SHA-256 equals the original's, so the exact bytes were restored.
        var recovered = await cloud.RecoverToLocalAsync(new GoogleDriveRecoverRequest(1, remote.Id), context, default);
        Assert.Contains("-cloud-", recovered.FileName);
        Assert.Equal(made.Sha256, recovered.Sha256);
        // Two local backups now exist: the original and the recovered one.
        Assert.Equal(2, (await backups.ListAsync(default)).Count);
        // A second upload raises the uploaded count to 2, yet the remote listing still has a
        // single file.
        Assert.Equal(2, (await cloud.UploadAsync(new DatabaseBackupRequest(1), context, default)).UploadedCount);
        Assert.Single(await cloud.ListRemoteFilesAsync(1, context, default));

        // Disconnecting reports Connected false.
        Assert.False((await cloud.DisconnectAsync(new DatabaseBackupRequest(1), context, default)).Connected);
    }

    [Fact]
    public async Task Drive_connects_through_googles_redirect_whose_callback_carries_no_session()
    {
        await using var database = await TestDatabase.CreateAsync();
        // Starts the full API with this database, the platform URL and the same Google settings,
        // so the connect endpoint builds its authorization URL at the local Drive server.
        await using var api = new ApiStartTests.Api(database.ConnectionString, platform.Url, Settings(database));
        // This client carries the signed-in session. The callback below goes through a separate
        // client without it.
        var client = await ApiStartTests.SignInAsync(api.CreateClient());
        using var connect = await client.PostAsJsonAsync("/api/erp/system/database-backups/google-drive/connect", new { userNo = 1, recoveryPassphrase = "عبارة الاسترداد" });
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // Opens the authorization URL without following redirects, to capture the Location sent
        // back to the API.
        using var signIn = await browser.GetAsync((await connect.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("authorizationUrl").GetString());

        // The browser comes back from Google without the bearer token.
        var page = await api.CreateClient().GetStringAsync(signIn.Headers.Location!.PathAndQuery);

        // The page still reports success, so the callback endpoint accepted a request with no
        // session.
        Assert.Contains("تم ربط Google Drive", page);
        // The signed-in client then sees the connection for user 1.
        Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/erp/system/database-backups/google-drive?userNo=1")).GetProperty("connected").GetBoolean());
    }

    public void Dispose()
    {
        // Removes the settings files written under the test output's App_Data, so the next test
        // starts with no saved settings or Drive connection. The backup folder goes with all its
        // files.
        File.Delete(Path.Combine(AppContext.BaseDirectory, "App_Data", "backup-settings.json"));
        File.Delete(Path.Combine(AppContext.BaseDirectory, "App_Data", "google-drive-backup.json"));
        Directory.Delete(folder, true);
    }
}
