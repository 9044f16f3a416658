/*
 * Tests update discovery and installation against a Python update server that serves release zips
 * from a temporary folder shared by every test of the class. Each test writes its zips into a
 * channel folder of its own and builds the services with that channel, installed version 1.30.0
 * and its own staging folder, so tests never see each other's releases. The installer works in the
 * background: a test starts it, then polls its status until it leaves "downloading". The last test
 * checks the same-origin rule for the install route on a bare HttpContext.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using DalviVex.Api.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace DalviVex.Api.Tests;

// Starts stubs/update_server.py (the update server stand-in) on a free port over a fresh folder; each test keeps its
// releases in a channel folder of its own.
public sealed class UpdateServerStub : IDisposable
{
    private readonly Process process;
    /// <summary>
    /// Root of the server; channel folders and staging folders are all created under it, so
    /// deleting it in Dispose removes everything the tests wrote.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("pritezo-releases-").FullName;
    public string Url { get; } = $"http://127.0.0.1:{PlatformIntegrationServiceTests.FreePort()}";

    /// <summary>
    /// StubProcess.Start returns only once the port accepts a TCP connection, so the server is
    /// listening before any test runs.
    /// </summary>
    public UpdateServerStub() => process = StubProcess.Start("update_server.py", new Uri(Url).Port, Folder);

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
        Directory.Delete(Folder, recursive: true);
    }
}

/// <summary>
/// xUnit builds the fixture once and hands the same server to every test of this class.
/// </summary>
public sealed class SystemUpdateTests(UpdateServerStub stub) : IClassFixture<UpdateServerStub>
{
    // Built as the start registers them: the named clients, the two singletons, the Updates settings.
    private (SystemUpdateDiscoveryService Discovery, SystemUpdateInstallerService Installer, string Staging) Services(string channel)
    {
        var staging = Path.Combine(stub.Folder, "staging-" + channel);
        var services = new ServiceCollection().AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Updates:ServerUrl"] = stub.Url,
                ["Updates:Channel"] = channel,
                ["Updates:CurrentVersion"] = "1.30.0",
                ["Updates:StagingDirectory"] = staging
            }).Build());
        services.AddHttpClient("SystemUpdates");
        services.AddHttpClient("SystemUpdateDownload");
        services.AddSingleton<SystemUpdateDiscoveryService>();
        services.AddSingleton<SystemUpdateInstallerService>();
        var provider = services.BuildServiceProvider();
        return (provider.GetRequiredService<SystemUpdateDiscoveryService>(), provider.GetRequiredService<SystemUpdateInstallerService>(), staging);
    }

    private string Release(string channel, string version)
    {
        // Named PRITEZO-ERP-{version}.zip and holding only version.txt with the version, so
        // releases of different versions hash differently.
        var path = Path.Combine(stub.Folder, channel, $"PRITEZO-ERP-{version}.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var entry = new StreamWriter(zip.CreateEntry("version.txt").Open());
        entry.Write(version);
        return path;
    }

    private static async Task<UpdateInstallStatus> Settled(SystemUpdateInstallerService installer)
    {
        // Waits up to 100 polls of 100 ms while the state is "downloading" and returns whatever
        // status is current then.
        for (var tries = 0; installer.Status().State == "downloading" && tries < 100; tries++) await Task.Delay(100);
        return installer.Status();
    }

    [Fact]
    public async Task Newer_release_is_offered_and_older_ones_are_not()
    {
        // 1.29.4 is older than the configured 1.30.0, so only 1.31.0 may be offered.
        Release("offer", "1.29.4");
        var newer = Release("offer", "1.31.0");
        var (discovery, _, _) = Services("offer");

        var found = await discovery.GetForInstalledVersionAsync(null, false, default);

        var offered = Assert.Single(found.Available);
        Assert.Equal(("1.30.0", "1.31.0", new FileInfo(newer).Length), (found.InstalledVersion, offered.Version, offered.Bytes));
        // The SHA-256 offered is the hex hash of the zip on disk; case is ignored since hex may be
        // either case.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(newer))), offered.Sha256, ignoreCase: true);
        // Giving 1.31.0 as the installed version leaves nothing newer to offer.
        Assert.Empty((await discovery.GetForInstalledVersionAsync("1.31.0", true, default)).Available);
    }

    [Fact]
    public async Task Package_whose_hash_does_not_match_the_release_is_refused()
    {
        var package = Release("tampered", "1.31.0");
        var (discovery, installer, staging) = Services("tampered");
        await discovery.GetForInstalledVersionAsync(null, false, default);
        var bytes = File.ReadAllBytes(package);
        // Flips every bit of the last byte after the release was listed; the expected failure
        // shows the installer checks against the hash listed before the change.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(package, bytes);

        installer.Start();
        var status = await Settled(installer);

        Assert.Equal(("failed", "1.31.0", "بصمة SHA-256 للحزمة المنزلة لا تطابق بصمة الإصدار."), (status.State, status.Version, status.Error));
        // The failed download leaves no file behind in staging.
        Assert.Empty(Directory.GetFiles(staging));
    }

    [Fact]
    public async Task Good_package_is_staged_and_its_status_reported()
    {
        var package = Release("good", "1.31.0");
        var (_, installer, staging) = Services("good");

        // Start returns at once with the state "downloading"; the download itself goes on in the
        // background.
        Assert.Equal("downloading", installer.Start().State);
        var status = await Settled(installer);

        // A finished install reports "staged" with progress 100 and no error, and the staged zip
        // is byte for byte the served one.
        Assert.Equal(new UpdateInstallStatus("staged", "1.31.0", 100, null), status);
        Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(Path.Combine(staging, "PRITEZO-ERP-1.31.0.zip")));
    }

    [Fact]
    public void Cross_origin_install_request_is_refused()
    {
        var context = new DefaultHttpContext();
        context.Request.Method = "POST";
        context.Request.Path = "/api/system/updates/install";
        context.Request.Scheme = "http";
        context.Request.Host = new HostString("127.0.0.1:5080");
        context.Request.Headers.Origin = "http://shop.example";
        // Rereads the headers on each call, so changing Origin below changes the answer; no
        // Authorization header is set.
        bool SameOrigin() => SystemUpdateRouteSecurity.IsSameOriginBrowserRequest(
            context.Request.Method, context.Request.Path, context.Request.Headers.Authorization.FirstOrDefault(),
            context.Request.Headers.Origin.FirstOrDefault(), context.Request.Headers.Referer.FirstOrDefault(),
            context.Request.Host.Value, context.Request.Scheme, context.Request.IsHttps);

        // A POST to the install route counts as state-changing, and with Origin on another host it
        // is not same-origin.
        Assert.True(SystemUpdateRouteSecurity.IsStateChanging(context.Request.Method, context.Request.Path));
        Assert.False(SameOrigin());
        // An Origin with the request's own scheme, host and port is accepted.
        context.Request.Headers.Origin = "http://127.0.0.1:5080";
        Assert.True(SameOrigin());
    }
}
