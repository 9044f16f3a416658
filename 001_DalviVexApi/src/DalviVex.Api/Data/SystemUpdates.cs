using System.Security.Cryptography;

namespace DalviVex.Api.Data;

// One release as the update server (Updates:ServerUrl) lists it under GET /releases?channel=: the fields of the local
// update agent's ReleaseInfo (002_PritezoLocalUpdateAgent Models.cs).
public sealed record ReleaseInfo(
    string Version,
    string File,
    string DownloadUrl,
    long Bytes,
    string Sha256,
    string Importance,
    DateTimeOffset? MandatoryAfter);

// The installed version, the channel asked and the releases newer than the installed one, newest first.
public sealed record SystemUpdateDiscovery(string InstalledVersion, string Channel, IReadOnlyList<ReleaseInfo> Available);

// Asks the update server (named client "SystemUpdates") for the releases of the channel (Updates:Channel) and offers
// those newer than the installed version (the caller's, else Updates:CurrentVersion). The list is kept until forced.
public sealed class SystemUpdateDiscoveryService(IHttpClientFactory clients, IConfiguration configuration)
{
    private readonly string serverUrl = configuration["Updates:ServerUrl"]
        ?? throw new InvalidOperationException("Updates:ServerUrl is not configured.");
    private readonly string channel = configuration["Updates:Channel"] ?? "stable";
    private readonly string currentVersion = configuration["Updates:CurrentVersion"] ?? "unknown";
    private IReadOnlyList<ReleaseInfo>? releases;

    public async Task<SystemUpdateDiscovery> GetForInstalledVersionAsync(string? installedVersion, bool force, CancellationToken ct)
    {
        if (force || releases is null)
        {
            releases = await clients.CreateClient("SystemUpdates").GetFromJsonAsync<List<ReleaseInfo>>(
                $"{serverUrl.TrimEnd('/')}/releases?channel={Uri.EscapeDataString(channel)}", ct) ?? [];
        }
        var installed = string.IsNullOrWhiteSpace(installedVersion) ? currentVersion : installedVersion.Trim();
        var newer = Version.TryParse(installed, out var running)
            ? releases.Where(release => Version.TryParse(release.Version, out var version) && version > running)
                .OrderByDescending(release => Version.Parse(release.Version)).ToList()
            : [];
        return new SystemUpdateDiscovery(installed, channel, newer);
    }
}

// Downloads the newest release that discovery offers (named client "SystemUpdateDownload") into the staging folder
// (Updates:StagingDirectory), checks its size, type (a zip package) and SHA-256 against the release and leaves it
// there to be applied; the running program is not replaced. Its progress is the UpdateInstallStatus.
public sealed class SystemUpdateInstallerService(
    IHttpClientFactory clients,
    SystemUpdateDiscoveryService discovery,
    IConfiguration configuration)
{
    private readonly string stagingDirectory = configuration["Updates:StagingDirectory"]
        ?? throw new InvalidOperationException("Updates:StagingDirectory is not configured.");
    private readonly Lock gate = new();
    private UpdateInstallStatus status = new("idle", null, null, null);

    public UpdateInstallStatus Status() => status;

    // Starts staging in the background unless a download is running, and answers the status it starts from.
    public UpdateInstallStatus Start()
    {
        UpdateInstallStatus started;
        lock (gate)
        {
            if (status.State == "downloading") return status;
            status = started = new UpdateInstallStatus("downloading", null, 0, null);
        }
        _ = Task.Run(StageAsync);
        return started;
    }

    private async Task StageAsync()
    {
        ReleaseInfo? release = null;
        string? part = null;
        try
        {
            release = (await discovery.GetForInstalledVersionAsync(null, false, CancellationToken.None)).Available.FirstOrDefault()
                ?? throw new InvalidOperationException("لا يوجد إصدار أحدث من الإصدار المثبت.");
            Directory.CreateDirectory(stagingDirectory);
            var target = Path.Combine(stagingDirectory, Path.GetFileName(release.File));
            part = target + ".part";
            using var response = await clients.CreateClient("SystemUpdateDownload")
                .GetAsync(release.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long received = 0;
            await using (var source = await response.Content.ReadAsStreamAsync())
            await using (var file = File.Create(part))
            {
                var buffer = new byte[81920];
                for (int read; (read = await source.ReadAsync(buffer)) > 0;)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read));
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    var progress = release.Bytes > 0 ? (int)Math.Min(100, 100 * received / release.Bytes) : 0;
                    status = new UpdateInstallStatus("downloading", release.Version, progress, null);
                }
            }
            if (received != release.Bytes)
                throw new InvalidDataException($"حجم الحزمة ({received} بايت) لا يطابق حجم الإصدار ({release.Bytes} بايت).");
            var head = new byte[4];
            await using (var file = File.OpenRead(part)) await file.ReadAtLeastAsync(head, head.Length, throwOnEndOfStream: false);
            if (!head.AsSpan().SequenceEqual("PK\u0003\u0004"u8))
                throw new InvalidDataException("الحزمة المنزلة ليست حزمة تحديث (zip).");
            if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("بصمة SHA-256 للحزمة المنزلة لا تطابق بصمة الإصدار.");
            File.Move(part, target, overwrite: true);
            status = new UpdateInstallStatus("staged", release.Version, 100, null);
        }
        catch (Exception error)
        {
            if (part is not null) File.Delete(part);
            status = new UpdateInstallStatus("failed", release?.Version, null, error.Message);
        }
    }
}
