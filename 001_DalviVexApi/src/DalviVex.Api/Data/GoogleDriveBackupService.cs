/*
 * Connecting to Drive is a two-step OAuth exchange. CreateConnectionUrlAsync keeps the passphrase
 * and redirect address in memory under a random state value. The callback then takes that entry
 * and writes the refresh token and passphrase to the protected state file. Every Drive request
 * goes through SendAsync, which attaches a bearer token that AccessTokenAsync caches in two fields
 * shared by all callers until a minute before it expires. Uploads, disconnection and the
 * bookkeeping after a recovery each load, change and save the state file while holding one
 * semaphore. GoogleDriveBackupWorker calls UploadPendingAsync on a timer, and the upload endpoint
 * calls the same method.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.DataProtection;

namespace DalviVex.Api.Data;
/// <summary>
/// The passphrase is held in memory until the OAuth callback, and is then stored and used to
/// encrypt every upload and decrypt every recovery.
/// </summary>
public sealed record GoogleDriveConnectRequest(long UserNo, string RecoveryPassphrase);
public sealed record GoogleDriveConnectInfo(string AuthorizationUrl);
/// <summary>
/// Configured means a GoogleDrive:ClientId is set, Connected means a refresh token is stored, and
/// UploadedCount counts the names in the Uploaded list, including names of files recovered from
/// Drive.
/// </summary>
public sealed record GoogleDriveBackupStatus(bool Configured, bool Connected, string? LastUploadedFile, DateTimeOffset? LastUploadedAt, string? LastError, int UploadedCount);
public sealed record GoogleDriveCloudFile(string Id, string Name, long SizeBytes, DateTimeOffset? CreatedAt);

// Keeps copies of the backups on Google Drive. It connects through Google's OAuth sign-in (GoogleDrive:AuthBaseUrl,
// GoogleDrive:TokenUrl, GoogleDrive:ClientId, GoogleDrive:ClientSecret), uploads each local backup not yet there, encrypted
// with the recovery passphrase given at connection, to Drive's REST API (GoogleDrive:ApiBaseUrl), lists those files,
// recovers one into the backup folder and disconnects. The refresh token, the passphrase and what was uploaded are kept
// in App_Data/google-drive-backup.json beside the backup settings, protected with Data Protection.
public sealed class GoogleDriveBackupService
{
    /// <summary>
    /// This scope limits the app to files it created or opened, so the listing and deletions below
    /// only see those files and not the whole Drive.
    /// </summary>
    private const string Scope = "https://www.googleapis.com/auth/drive.file";
    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _clients;
    private readonly IDataProtector _protector;
    private readonly DatabaseBackupService _backups;
    private readonly ILogger<GoogleDriveBackupService> _logger;
    /// <summary>
    /// Serializes the load, change and save of the state file in UploadPendingAsync,
    /// DisconnectAsync and the last step of RecoverToLocalAsync, so that a save from one cannot
    /// overwrite another's change.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by the OAuth state value. It lives only in memory, so a sign-in started before a
    /// restart finds no entry when Google redirects back.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Passphrase, string RedirectUri)> _pending = new();
    /// <summary>
    /// One cached access token and its UTC expiry are shared by every call, whatever DriveState the
    /// call passes in.
    /// </summary>
    private string? _accessToken;
    private DateTimeOffset _accessTokenExpiresAt;

    public GoogleDriveBackupService(IConfiguration configuration, IHttpClientFactory clients, IDataProtectionProvider protection,
        DatabaseBackupService backups, ILogger<GoogleDriveBackupService> logger)
    {
        _configuration = configuration;
        _clients = clients;
        _protector = protection.CreateProtector("GoogleDriveBackup");
        _backups = backups;
        _logger = logger;
    }

    private string StatePath => Path.Combine(AppContext.BaseDirectory, "App_Data", "google-drive-backup.json");
    private string AuthBaseUrl => (_configuration["GoogleDrive:AuthBaseUrl"] ?? "https://accounts.google.com").TrimEnd('/');
    private string TokenUrl => _configuration["GoogleDrive:TokenUrl"] ?? "https://oauth2.googleapis.com/token";
    private string ApiBaseUrl => (_configuration["GoogleDrive:ApiBaseUrl"] ?? "https://www.googleapis.com").TrimEnd('/');

    /// <summary>
    /// Reads the state file on each call and makes no network request.
    /// </summary>
    public Task<GoogleDriveBackupStatus> GetSettingsAsync(long userNo, CancellationToken ct) => Task.FromResult(Status(LoadState()));

    public Task<GoogleDriveConnectInfo> CreateConnectionUrlAsync(GoogleDriveConnectRequest request, HttpContext context, CancellationToken ct)
    {
        // Sixteen random bytes become a 32-character hex value, which lets the callback match
        // Google's redirect to this request.
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // The redirect is built from the incoming request's scheme and host. The token exchange
        // must send the same value, which is why it is stored with the passphrase.
        var redirect = $"{context.Request.Scheme}://{context.Request.Host}/api/erp/system/database-backups/google-drive/callback";
        _pending[state] = (request.RecoveryPassphrase, redirect);
        // With access_type offline and prompt consent, Google issues a refresh token, which is
        // what the stored connection depends on.
        var query = QueryString.Create(new Dictionary<string, string?>
        {
            ["client_id"] = _configuration["GoogleDrive:ClientId"],
            ["redirect_uri"] = redirect,
            ["response_type"] = "code",
            ["scope"] = Scope,
            ["access_type"] = "offline",
            ["prompt"] = "consent",
            ["state"] = state
        });
        return Task.FromResult(new GoogleDriveConnectInfo($"{AuthBaseUrl}/o/oauth2/v2/auth{query}"));
    }

    // Google's redirect after sign-in: the code is exchanged for the tokens and the connection is kept.
    public async Task<IResult> CompleteConnectionResultAsync(HttpContext context, CancellationToken ct)
    {
        var query = context.Request.Query;
        // Fails when Google reports an error or the state is unknown, for example already used,
        // never issued or lost on restart. TryRemove makes each state usable only once.
        if (!string.IsNullOrEmpty(query["error"]) || !_pending.TryRemove(query["state"].ToString(), out var pending))
            return Page("لم يكتمل ربط Google Drive: " + (string.IsNullOrEmpty(query["error"]) ? "طلب الربط غير معروف." : query["error"].ToString()));
        // TokenAsync throws when Google refuses the code, so in that case the exception propagates
        // instead of a page being returned.
        var token = await TokenAsync(new() { ["grant_type"] = "authorization_code", ["code"] = query["code"], ["redirect_uri"] = pending.RedirectUri }, ct);
        // The Uploaded list and upload history are kept. If Google returned no refresh token, the
        // saved state counts as not connected.
        SaveState(LoadState() with { RefreshToken = token.RefreshToken, Passphrase = pending.Passphrase, LastError = null });
        return Page("تم ربط Google Drive بالنسخ الاحتياطي. يمكنك إغلاق هذه الصفحة.");
    }

    /// <summary>
    /// The request and context are not used; this runs the same upload pass as the worker.
    /// </summary>
    public Task<GoogleDriveBackupStatus> UploadAsync(DatabaseBackupRequest request, HttpContext context, CancellationToken ct) => UploadPendingAsync(ct);

    // Uploads, oldest first, the local backups not yet on Drive, then keeps there as many as the settings keep locally.
    public async Task<GoogleDriveBackupStatus> UploadPendingAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var state = LoadState();
            // While not connected, the status is returned without contacting Drive.
            if (state.RefreshToken is null) return Status(state);
            try
            {
                // For example, local backups A at 1:00, B at 2:00 and C at 3:00 with A already
                // listed as uploaded give uploads of B and then C.
                foreach (var backup in (await _backups.ListAsync(ct)).Where(x => !state.Uploaded.Contains(x.FileName)).OrderBy(x => x.CreatedAt))
                {
                    var encrypted = Path.Combine(Path.GetTempPath(), $"pritezo-drive-{Guid.NewGuid():N}.tmp");
                    try
                    {
                        // The passphrase is set together with the refresh token by the callback,
                        // so it is present once the refresh-token check has passed.
                        await DatabaseBackupService.EncryptAsync(_backups.ResolveDownload(backup.FileName), encrypted, state.Passphrase!, ct);
                        await using var file = File.OpenRead(encrypted);
                        // Drive's multipart upload takes the JSON metadata part first and the file
                        // bytes second. The metadata names the Drive copy after the backup with
                        // ".enc" appended.
                        using var content = new MultipartContent("related")
                        {
                            new StringContent(JsonSerializer.Serialize(new { name = backup.FileName + ".enc", mimeType = "application/octet-stream" }), Encoding.UTF8, "application/json"),
                            new StreamContent(file) { Headers = { ContentType = new("application/octet-stream") } }
                        };
                        await SendAsync(state, HttpMethod.Post, "/upload/drive/v3/files?uploadType=multipart", content, ct);
                    }
                    finally { File.Delete(encrypted); }
                    // State is saved after each file, so a failure partway through keeps the files
                    // already uploaded from being sent again.
                    state = state with { Uploaded = [.. state.Uploaded, backup.FileName], LastUploadedFile = backup.FileName + ".enc", LastUploadedAt = DateTimeOffset.Now, LastError = null };
                    SaveState(state);
                }
                // The listing is newest first, so skipping RetentionCount entries deletes
                // everything older. For example, a count of 7 with 10 files on Drive deletes the 3
                // oldest. Only the first page of up to 100 files is considered.
                foreach (var old in (await ListFilesAsync(state, ct)).Skip(_backups.LoadSettings().RetentionCount))
                    await SendAsync(state, HttpMethod.Delete, $"/drive/v3/files/{Uri.EscapeDataString(old.Id)}", null, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Google Drive backup upload failed.");
                state = state with { LastError = ex.Message };
                SaveState(state);
            }
            return Status(state);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Connected throws GOOGLE_DRIVE_NOT_CONNECTED when no refresh token is stored.
    /// </summary>
    public Task<IReadOnlyList<GoogleDriveCloudFile>> ListRemoteFilesAsync(long userNo, HttpContext context, CancellationToken ct) => ListFilesAsync(Connected(), ct);

    // Downloads a Drive copy, decrypts it with the recovery passphrase and adds it to the local backups (it is not restored).
    public async Task<DatabaseBackupInfo> RecoverToLocalAsync(GoogleDriveRecoverRequest request, HttpContext context, CancellationToken ct)
    {
        var state = Connected();
        var id = Uri.EscapeDataString(request.FileId);
        // The file's name is fetched first through a metadata request, and the import then uses
        // that name.
        var name = (await SendAsync(state, HttpMethod.Get, $"/drive/v3/files/{id}?fields=id,name", null, ct)).RootElement.GetProperty("name").GetString()!;
        var encrypted = Path.Combine(Path.GetTempPath(), $"pritezo-drive-{Guid.NewGuid():N}.tmp");
        var decrypted = Path.Combine(Path.GetTempPath(), $"pritezo-drive-{Guid.NewGuid():N}.backup");
        try
        {
            // The download bypasses SendAsync so that the body streams into a file after the
            // headers arrive, instead of being read into a string and parsed as JSON.
            using (var media = new HttpRequestMessage(HttpMethod.Get, $"{ApiBaseUrl}/drive/v3/files/{id}?alt=media"))
            {
                media.Headers.Authorization = new("Bearer", await AccessTokenAsync(state, ct));
                using var response = await _clients.CreateClient("GoogleDriveBackup").SendAsync(media, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                await using var output = File.Create(encrypted);
                await response.Content.CopyToAsync(output, ct);
            }
            await DatabaseBackupService.DecryptAsync(encrypted, decrypted, state.Passphrase!, ct);
            var info = await _backups.ImportCloudBackupAsync(name, decrypted, ct);
            // Recording the imported name as uploaded keeps UploadPendingAsync from sending this
            // backup back to Drive. The gate is held only for this state update.
            await _gate.WaitAsync(ct);
            try
            {
                var current = LoadState();
                SaveState(current with { Uploaded = [.. current.Uploaded, info.FileName] });
            }
            finally { _gate.Release(); }
            return info;
        }
        finally
        {
            // Both temporary files are removed on success and on failure.
            File.Delete(encrypted);
            File.Delete(decrypted);
        }
    }

    public async Task<GoogleDriveBackupStatus> DisconnectAsync(DatabaseBackupRequest request, HttpContext context, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Deleting the file drops the refresh token, the passphrase and the Uploaded history,
            // and leaves the files on Drive as they are. After a new connection, the empty history
            // causes every local backup to be uploaded again.
            File.Delete(StatePath);
            _accessToken = null;
            return Status(LoadState());
        }
        finally { _gate.Release(); }
    }

    private async Task<IReadOnlyList<GoogleDriveCloudFile>> ListFilesAsync(DriveState state, CancellationToken ct)
    {
        // Lists non-trashed files newest first, one page of at most 100, with only the fields
        // DriveFile needs.
        var list = await SendAsync(state, HttpMethod.Get, "/drive/v3/files?q=trashed%3Dfalse&orderBy=createdTime%20desc&pageSize=100&fields=files(id,name,size,createdTime)", null, ct);
        // The Web options match camelCase names and read numbers written as strings, which is how
        // Drive returns size.
        return list.RootElement.GetProperty("files").Deserialize<DriveFile[]>(JsonSerializerOptions.Web)!
            .Select(x => new GoogleDriveCloudFile(x.Id, x.Name, x.Size, x.CreatedTime)).ToArray();
    }

    /// <summary>
    /// Used for every Drive call except the media download. A non-success status throws with the
    /// code and body, and an empty body (as from a delete) is parsed as an empty object.
    /// </summary>
    private async Task<JsonDocument> SendAsync(DriveState state, HttpMethod method, string path, HttpContent? content, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, ApiBaseUrl + path) { Content = content };
        request.Headers.Authorization = new("Bearer", await AccessTokenAsync(state, ct));
        using var response = await _clients.CreateClient("GoogleDriveBackup").SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"GOOGLE_DRIVE_{(int)response.StatusCode}: {body}");
        return JsonDocument.Parse(body.Length == 0 ? "{}" : body);
    }

    private async Task<string> AccessTokenAsync(DriveState state, CancellationToken ct)
    {
        // The cached token is reused until its expiry; otherwise a new one is requested with the
        // stored refresh token.
        if (_accessToken is not null && DateTimeOffset.UtcNow < _accessTokenExpiresAt) return _accessToken;
        var token = await TokenAsync(new() { ["grant_type"] = "refresh_token", ["refresh_token"] = state.RefreshToken }, ct);
        return token.AccessToken;
    }

    private async Task<TokenResponse> TokenAsync(Dictionary<string, string?> form, CancellationToken ct)
    {
        // The client credentials are added to both the code exchange and the refresh.
        form["client_id"] = _configuration["GoogleDrive:ClientId"];
        form["client_secret"] = _configuration["GoogleDrive:ClientSecret"];
        using var response = await _clients.CreateClient("GoogleDriveBackup").PostAsync(TokenUrl, new FormUrlEncodedContent(form), ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("GOOGLE_DRIVE_SIGN_IN_REFUSED: " + body);
        var token = JsonSerializer.Deserialize<TokenResponse>(body)!;
        _accessToken = token.AccessToken;
        // The expiry is moved a minute early, so a token with expires_in 3600 is refreshed after
        // 3540 seconds.
        _accessTokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn - 60);
        return token;
    }

    private DriveState Connected() => LoadState() is { RefreshToken: not null } state ? state : throw new InvalidOperationException("GOOGLE_DRIVE_NOT_CONNECTED");

    /// <summary>
    /// A missing file gives an empty, disconnected state. Data Protection's Unprotect throws if the
    /// file cannot be unprotected with the current keys.
    /// </summary>
    private DriveState LoadState() => File.Exists(StatePath)
        ? JsonSerializer.Deserialize<DriveState>(_protector.Unprotect(File.ReadAllText(StatePath)))!
        : new DriveState(null, null, [], null, null, null);

    private void SaveState(DriveState state)
    {
        // Creates App_Data on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, _protector.Protect(JsonSerializer.Serialize(state)));
    }

    private GoogleDriveBackupStatus Status(DriveState state) => new(!string.IsNullOrWhiteSpace(_configuration["GoogleDrive:ClientId"]),
        state.RefreshToken is not null, state.LastUploadedFile, state.LastUploadedAt, state.LastError, state.Uploaded.Length);

    /// <summary>
    /// The message is HTML-encoded and shown on a right-to-left Arabic page, as the response to
    /// Google's redirect.
    /// </summary>
    private static IResult Page(string message) => Results.Content(
        $"<!doctype html><html lang=\"ar\" dir=\"rtl\"><meta charset=\"utf-8\"><title>PRITEZO</title><p>{WebUtility.HtmlEncode(message)}</p></html>",
        "text/html; charset=utf-8");

    /// <summary>
    /// Serialized to JSON and then protected as a whole before being written to the state file.
    /// </summary>
    private sealed record DriveState(string? RefreshToken, string? Passphrase, string[] Uploaded, string? LastUploadedFile, DateTimeOffset? LastUploadedAt, string? LastError);
    private sealed record DriveFile(string Id, string Name, long Size, DateTimeOffset? CreatedTime);
    private sealed record TokenResponse(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken);
}

// Uploads the backups not yet on Google Drive a few minutes after start and then every quarter hour, while Drive is connected.
public sealed class GoogleDriveBackupWorker(GoogleDriveBackupService drive, ILogger<GoogleDriveBackupWorker> logger) : BackgroundService
{
    /// <summary>
    /// Waits five minutes, then runs an upload pass every fifteen minutes. Errors are logged and
    /// the loop goes on, and cancellation during a wait or an upload ends it. UploadPendingAsync
    /// returns immediately while Drive is not connected.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try { await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken); }
        catch (OperationCanceledException) { return; }
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await drive.UploadPendingAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { logger.LogError(ex, "Google Drive backup upload failed."); }
            try { await Task.Delay(TimeSpan.FromMinutes(15), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
