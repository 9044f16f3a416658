/*
 * Gates support sessions. LoginAsync checks a per-address lockout, requires an unlocked, undeleted
 * user, and compares a PBKDF2-SHA256 derivation of the password with the stored single-row hash in
 * constant time. On success it returns a random token once and keeps only that token's SHA-256 hex
 * as a key, with a one-hour expiry, which ValidateAsync and LogoutAsync look up from the request
 * header. Sessions and failure counts live in process memory and do not survive a restart.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace DalviVex.Api.Zatca;

public sealed record ZatcaSupportLoginRequest(long UserNo, string Password);

/// <summary>
/// Issues a short-lived support session only after a valid support password and an
/// ACTIVE ERP user are both proven. The password is never returned and is stored only as
/// PBKDF2-SHA256 salt/hash.
/// </summary>
public sealed class ZatcaSupportAccessService
{
    public const string HeaderName = "X-PRITEZO-Support-Token";
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(1);
    private const int Iterations = 210_000;
    private readonly string _connectionString;
    /// <summary>
    /// Keyed by the hex SHA-256 of the raw token, so a stored key presented as a token hashes to
    /// something else and fails.
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly ConcurrentDictionary<string, FailureState> _failures = new();

    public ZatcaSupportAccessService(Microsoft.Extensions.Configuration.IConfiguration configuration) =>
        _connectionString = configuration["PostgreSQL:ConnectionString"]
            ?? throw new InvalidOperationException("PostgreSQL connection string is not configured.");

    private sealed record Session(long UserNo, DateTimeOffset ExpiresAt);
    private sealed record FailureState(int Count, DateTimeOffset LockedUntil);

    public async Task<object> LoginAsync(ZatcaSupportLoginRequest request, IPAddress? remoteAddress, CancellationToken ct)
    {
        // Bad input fails with the same exception type as a wrong password, before the lockout
        // check or any database work, and counts no failure.
        if (request.UserNo <= 0 || string.IsNullOrEmpty(request.Password) || request.Password.Length > 256)
            throw new UnauthorizedAccessException("كلمة مرور الدعم الفني غير صحيحة.");

        // Requests without a known remote address all share the one "unknown" bucket, so they lock
        // out together.
        var key = remoteAddress?.ToString() ?? "unknown";
        // A locked address is refused even with the right password until LockedUntil passes.
        if (_failures.TryGetValue(key, out var failure) && failure.LockedUntil > DateTimeOffset.UtcNow)
            throw new UnauthorizedAccessException("تم إيقاف المحاولات مؤقتاً. حاول بعد عدة دقائق.");

        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // Creating the table here lets the read below run on a fresh database; CHECK(id=1) allows
        // at most one row.
        await EnsureSchemaAsync(cn, ct);
        // An inactive or unknown user throws here, before the password is checked, and is not
        // counted as a failure.
        await EnsureActiveUserAsync(cn, request.UserNo, ct);

        byte[]? salt = null, expected = null;
        var iterations = Iterations;
        await using (var read = cn.CreateCommand())
        {
            read.CommandText = "SELECT password_salt,password_hash,iterations FROM pritezo.zatca_support_security WHERE id=1";
            await using var reader = await read.ExecuteReaderAsync(ct);
            if (await reader.ReadAsync(ct))
            {
                salt = (byte[])reader.GetValue(0);
                expected = (byte[])reader.GetValue(1);
                iterations = reader.GetInt32(2);
            }
        }
        // No row means no password has been configured; this path also counts no failure.
        if (expected is null)
            throw new UnauthorizedAccessException("لم تُعتمد كلمة مرور الدعم بعد. شغّل أداة Configure-ZATCA-Support-Password.cmd على جهاز الخادم.");

        // Salt and hash come from the same row, so salt is non-null here; deriving expected.Length
        // bytes gives FixedTimeEquals two arrays of equal length.
        var computed = Rfc2898DeriveBytes.Pbkdf2(request.Password, salt!, iterations, HashAlgorithmName.SHA256, expected.Length);
        if (!CryptographicOperations.FixedTimeEquals(computed, expected))
        {
            RegisterFailure(key);
            throw new UnauthorizedAccessException("كلمة مرور الدعم الفني غير صحيحة.");
        }

        _failures.TryRemove(key, out _);
        CleanupExpired();
        // 32 random bytes become 64 uppercase hex characters; this raw value leaves only in the
        // response.
        var raw = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var expiresAt = DateTimeOffset.UtcNow.Add(SessionLifetime);
        _sessions[HashToken(raw)] = new Session(request.UserNo, expiresAt);
        return new { token = raw, expiresAt, userMode = false };
    }

    public Task ValidateAsync(Microsoft.AspNetCore.Http.HttpRequest request)
    {
        var raw = request.Headers[HeaderName].ToString();
        // Expired entries are rejected but stay in the map; CleanupExpired removes them only when
        // a later session is issued.
        if (string.IsNullOrWhiteSpace(raw) || !_sessions.TryGetValue(HashToken(raw), out var session) || session.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new UnauthorizedAccessException("انتهت جلسة الدعم الفني. أدخل كلمة مرور الدعم مرة أخرى.");
        return Task.CompletedTask;
    }

    public Task LogoutAsync(Microsoft.AspNetCore.Http.HttpRequest request)
    {
        var raw = request.Headers[HeaderName].ToString();
        if (!string.IsNullOrWhiteSpace(raw)) _sessions.TryRemove(HashToken(raw), out _);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens a session for an active ERP user without asking for a support password.
    /// </summary>
    public async Task<object> OpenPlatformApprovedSessionAsync(long userNo, CancellationToken ct)
    {
        // Unlike LoginAsync, this skips the lockout check, the schema step and failure counting;
        // only the active-user check guards it.
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await EnsureActiveUserAsync(cn, userNo, ct);
        CleanupExpired();

        var raw = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var expiresAt = DateTimeOffset.UtcNow.Add(SessionLifetime);
        _sessions[HashToken(raw)] = new Session(userNo, expiresAt);
        return new { token = raw, expiresAt, userMode = true };
    }

    private void RegisterFailure(string key)
    {
        // Trace for one address: failures one to four set Count to 1 through 4; the fifth sees
        // Count 4, sets 5 and locks for 15 minutes; failures during the lock change nothing. After
        // the lock ends Count stays 5, so the next failure locks again until a success clears it.
        _failures.AddOrUpdate(
            key,
            static (_) => new FailureState(1, DateTimeOffset.MinValue),
            static (_, old) => old.LockedUntil > DateTimeOffset.UtcNow
                ? old
                : old.Count < 4
                    ? old with { Count = old.Count + 1 }
                    : new FailureState(5, DateTimeOffset.UtcNow.AddMinutes(15)));
    }

    private void CleanupExpired()
    {
        foreach (var stale in _sessions.Where(x => x.Value.ExpiresAt <= DateTimeOffset.UtcNow))
            _sessions.TryRemove(stale.Key, out _);
    }

    /// <summary>
    /// Deterministic, so the same header value always finds the key stored at issue.
    /// </summary>
    private static string HashToken(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    private static async Task EnsureSchemaAsync(NpgsqlConnection cn, CancellationToken ct)
    {
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = """
CREATE SCHEMA IF NOT EXISTS pritezo;
CREATE TABLE IF NOT EXISTS pritezo.zatca_support_security(
  id smallint PRIMARY KEY CHECK(id=1), password_salt bytea NOT NULL,
  password_hash bytea NOT NULL, iterations integer NOT NULL,
  created_at timestamptz NOT NULL, updated_at timestamptz NOT NULL);
""";
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task EnsureActiveUserAsync(NpgsqlConnection cn, long userNo, CancellationToken ct)
    {
        await using var cmd = cn.CreateCommand();
        // COALESCE makes NULL lock and delete flags count as 0, so only a nonzero flag excludes
        // the user.
        cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM users WHERE us_no=@u AND COALESCE(us_lock,0)=0 AND COALESCE(us_delete,0)=0)";
        cmd.Parameters.AddWithValue("u", NpgsqlDbType.Bigint, userNo);
        if (!Convert.ToBoolean(await cmd.ExecuteScalarAsync(ct)))
            throw new UnauthorizedAccessException("ACTIVE_USER_NOT_FOUND");
    }
}
