/*
 * Stores account credentials, login sessions, first-run setup state and manager password-recovery
 * data in PostgreSQL through Npgsql. InitializeAsync creates the supporting tables once per
 * instance, and most entry points await it before touching them. Passwords are kept as salted
 * PBKDF2-SHA256 hashes, with a fallback comparison against the legacy us_pass1 column when no hash
 * row exists. Each session row stores only a SHA-256 digest of its random token, plus a credential
 * stamp taken from the credential at login; SetPassword revokes sessions, and a changed stamp also
 * fails validation. Recovery runs BeginRecoveryAsync, then RecordApprovalAsync, then
 * ResetWithGrantAsync, each checking the stamp in a transaction that row-locks user 1.
 */
using System.Security.Cryptography;
using System.Text;
using Npgsql;

namespace DalviVex.Api.Data;

public sealed class AccountSessionStore
{
    /// <summary>
    /// Token is the plaintext value handed back once to the caller; only Digest(token) is
    /// persisted, so it cannot be recovered from the database later.
    /// </summary>
    public sealed record Session(long UserNo, string Token, DateTime ExpiresAt);
    /// <summary>
    /// Required is true only for state REQUIRED, while Temporary is true for REQUIRED or SKIPPED.
    /// </summary>
    public sealed record FirstRunStatus(
        bool Required, bool Temporary,
        string TemporaryUserName, string TemporaryPassword);
    private readonly string connectionString;
    /// <summary>
    /// The credentials table has a CHECK requiring iterations &gt;= 600000, so a lower value here
    /// would make SetPassword's insert fail.
    /// </summary>
    private const int Iterations = 600_000;
    /// <summary>
    /// The semaphore and the initialized flag together run the schema script at most once per
    /// instance; if the script throws, the flag stays false and the next caller retries.
    /// </summary>
    private readonly SemaphoreSlim initializeLock = new(1, 1);
    private bool initialized;
    /// <summary>
    /// Throws at construction when the configuration key is absent, so every later method can
    /// assume a connection string.
    /// </summary>
    public AccountSessionStore(Microsoft.Extensions.Configuration.IConfiguration configuration) =>
        connectionString = configuration["PostgreSQL:ConnectionString"]
            ?? throw new InvalidOperationException("PostgreSQL connection string is not configured.");

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await initializeLock.WaitAsync(ct);
        try
        {
            // Checked inside the lock, so callers queued behind the first one return here once it
            // has succeeded.
            if (initialized) return;
            await using var cn = await Open(ct);
            // Every statement is IF NOT EXISTS or ON CONFLICT DO NOTHING, so rerunning the script
            // on a new instance keeps existing data, including a first-run state other than
            // CONFIGURED.
            await using var cmd = new NpgsqlCommand(
"""
CREATE TABLE IF NOT EXISTS public.pritezo_account_credentials (
    user_no bigint PRIMARY KEY, salt bytea NOT NULL, password_hash bytea NOT NULL,
    iterations integer NOT NULL CHECK(iterations >= 600000),
    changed_at timestamptz NOT NULL DEFAULT now());
CREATE TABLE IF NOT EXISTS public.pritezo_account_sessions (
    token_hash text PRIMARY KEY, user_no bigint NOT NULL,
    credential_stamp text NOT NULL, expires_at timestamptz NOT NULL,
    revoked_at timestamptz, created_at timestamptz NOT NULL DEFAULT now());
CREATE INDEX IF NOT EXISTS ix_pritezo_account_sessions_user
    ON public.pritezo_account_sessions(user_no);
CREATE TABLE IF NOT EXISTS public.pritezo_password_reset_grants (
    request_id uuid PRIMARY KEY, user_no bigint NOT NULL,
    device_id text NOT NULL, proof_hash text NOT NULL,
    approved_by text NOT NULL, expires_at timestamptz NOT NULL,
    credential_stamp text NOT NULL, used_at timestamptz,
    created_at timestamptz NOT NULL DEFAULT now());
CREATE TABLE IF NOT EXISTS public.pritezo_account_security_audit (
    id bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    user_no bigint NOT NULL, action text NOT NULL,
    actor text NOT NULL, request_id uuid,
    created_at timestamptz NOT NULL DEFAULT now());
CREATE TABLE IF NOT EXISTS public.pritezo_password_recovery_requests (
    request_id uuid PRIMARY KEY,proof_hash text NOT NULL,credential_stamp text NOT NULL,
    user_name text NOT NULL,created_at timestamptz NOT NULL DEFAULT now());
CREATE TABLE IF NOT EXISTS public.pritezo_first_run_state (
    id smallint PRIMARY KEY CHECK(id=1), state text NOT NULL,
    changed_at timestamptz NOT NULL DEFAULT now());
INSERT INTO public.pritezo_first_run_state(id,state) VALUES(1,'CONFIGURED')
ON CONFLICT(id) DO NOTHING;
""", cn);
            await cmd.ExecuteNonQueryAsync(ct);
            initialized = true;
        }
        finally { initializeLock.Release(); }
    }

    public async Task<FirstRunStatus> GetFirstRunStatusAsync(CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var cn = await Open(ct);
        await using var cmd = new NpgsqlCommand("SELECT state FROM public.pritezo_first_run_state WHERE id=1", cn);
        // A missing row or a non-text value counts as CONFIGURED; upper-casing makes the
        // comparisons below ignore the stored case.
        var state = (((await cmd.ExecuteScalarAsync(ct)) as string) ?? "CONFIGURED")
            .ToUpperInvariant();
        var required = state == "REQUIRED";
        // The temporary name and password fields hold the same constants in every state; only the
        // two flags change.
        return new FirstRunStatus(required, (state is "REQUIRED" or "SKIPPED"), "1", "1357");
    }

    public async Task ConfigureFirstRunAsync(string userName, string displayName, string password,
        string businessActivity,
        CancellationToken ct = default)
    {
        // All input checks run before any connection is opened, so invalid input never touches the
        // database.
        CheckPassword(password);
        // Trims and lower-cases the value, and null becomes empty and fails the allow-list; for
        // example " Retail " becomes "retail" and passes.
        businessActivity = businessActivity?.Trim().ToLowerInvariant() ?? "";
        if (businessActivity is not ("retail" or "shisha" or "restaurant" or "auto_parts"
            or "salon" or "jewelry" or "tailoring" or "pharmacy"))
            throw new ArgumentException("اختر نوع النشاط من الخيارات المتاحة.");
        // Length is measured after trimming, so a 260-character name made of 255 characters plus
        // padding is accepted.
        if (string.IsNullOrWhiteSpace(userName) || userName.Trim().Length > 255)
            throw new ArgumentException("أدخل اسم مستخدم صحيحًا.");
        if (string.IsNullOrWhiteSpace(displayName) || displayName.Trim().Length > 255)
            throw new ArgumentException("أدخل اسم المدير.");
        await InitializeAsync(ct);
        await using var cn = await Open(ct);
        // All steps share one transaction, so a failure anywhere rolls back the rename, the
        // password and the activity setting together.
        await using var tx = await cn.BeginTransactionAsync(ct);
        // FOR UPDATE on the single state row serialises concurrent setups; the second caller
        // waits, then sees CONFIGURED (set by SetPassword for user 1) and is denied.
        await using (var state = new NpgsqlCommand("SELECT state FROM public.pritezo_first_run_state WHERE id=1 FOR UPDATE", cn, tx))
        {
            string? value = await state.ExecuteScalarAsync(ct) as string;
            if (!string.Equals(value, "REQUIRED", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(value, "SKIPPED", StringComparison.OrdinalIgnoreCase))
                throw Denied();
        }
        // Case-insensitive duplicate check that excludes user 1, because that row is the one being
        // renamed.
        await using (var dup = new NpgsqlCommand(
@"SELECT count(*) FROM pritezo.users WHERE upper(us_name)=upper(@name) AND us_no<>1", cn, tx))
        {
            dup.Parameters.AddWithValue("name", userName.Trim());
            if (Convert.ToInt64(await dup.ExecuteScalarAsync(ct)) > 0)
                throw new ArgumentException("اسم المستخدم مستخدم مسبقًا.");
        }
        // Renames user 1 and forces it unlocked, undeleted and manager; exactly one row must
        // change or the whole setup aborts.
        await using (var repair = new NpgsqlCommand(
@"UPDATE pritezo.users SET us_name=@name,u_name=@display,us_lock=0,us_delete=0,manager=1 WHERE us_no=1", cn, tx))
        {
            repair.Parameters.AddWithValue("name", userName.Trim());
            repair.Parameters.AddWithValue("display", displayName.Trim());
            int changed = await repair.ExecuteNonQueryAsync(ct);
            if (changed != 1) throw new InvalidOperationException("المستخدم الرئيسي غير موجود في القاعدة النظيفة.");
        }
        // Because the user is 1, SetPassword also moves the first-run state to CONFIGURED within
        // this transaction.
        await SetPassword(cn, tx, 1, password, "FIRST_RUN", null, ct);
        // Adds the column if needed; PostgreSQL DDL is transactional, so this too is undone on
        // rollback.
        await using (var settings = new NpgsqlCommand(
            "ALTER TABLE pritezo.type_report ADD COLUMN IF NOT EXISTS business_activity varchar(20) DEFAULT 'retail'", cn, tx))
            await settings.ExecuteNonQueryAsync(ct);
        // Updates every existing row; only when the table is empty does it insert one default row
        // carrying the activity.
        await using (var act = new NpgsqlCommand(
            "UPDATE pritezo.type_report SET business_activity=@activity", cn, tx))
        {
            act.Parameters.AddWithValue("activity", businessActivity);
            int rows = await act.ExecuteNonQueryAsync(ct);
            if (rows == 0)
            {
                await using var insert = new NpgsqlCommand(
                    "INSERT INTO pritezo.type_report(tname,cnt,askme,pay_menu,show_save_message,auto_new_invoice,show_sale_mode,business_activity) VALUES('',1,0,0,1,0,1,@activity)",
                    cn, tx);
                insert.Parameters.AddWithValue("activity", businessActivity);
                await insert.ExecuteNonQueryAsync(ct);
            }
        }
        await tx.CommitAsync(ct);
    }

    public async Task SkipFirstRunAsync(CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var cn = await Open(ct);
        // Only REQUIRED moves to SKIPPED; in any other state zero rows change and no error is
        // raised.
        await using var cmd = new NpgsqlCommand(
            "UPDATE public.pritezo_first_run_state SET state='SKIPPED',changed_at=now() WHERE id=1 AND state='REQUIRED'", cn);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<Session?> LoginAsync(string loginName, string password, CancellationToken ct = default)
    {
        // Rejects oversized or empty input before any database work and returns null, the same
        // result as a wrong password.
        if (loginName.Length > 255 || password.Length > 1024 || string.IsNullOrEmpty(password)) return null;
        await using var cn = await Open(ct);
        await using var tx = await cn.BeginTransactionAsync(ct);
        // Locked or deleted users are not found; FOR UPDATE holds the user row until commit so the
        // session insert sees a stable credential.
        await using var cmd = new NpgsqlCommand(
@"SELECT us_no FROM pritezo.users WHERE upper(us_name)=upper(@name)
AND coalesce(us_lock,0)=0 AND coalesce(us_delete,0)=0 FOR UPDATE", cn, tx);
        cmd.Parameters.AddWithValue("name", loginName.Trim());
        object? value = await cmd.ExecuteScalarAsync(ct);
        if (value is null)
        {
            // Spends the same PBKDF2 cost as a real check so an unknown name takes about as long
            // to reject as a wrong password.
            DummyVerify(password);
            return null;
        }
        long user = Convert.ToInt64(value);
        var credential = await ReadCredential(cn, tx, user, ct);
        if (credential is null || !Verify(password, credential)) return null;
        // 32 random bytes give 64 hex characters, the exact length ValidateAsync requires.
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // Expiry is computed by the database clock as now plus 90 minutes and read back through
        // RETURNING.
        await using var insert = new NpgsqlCommand(
@"INSERT INTO public.pritezo_account_sessions(token_hash,user_no,credential_stamp,expires_at)
VALUES(@token,@user,@stamp,now()+interval '90 minutes') RETURNING expires_at", cn, tx);
        insert.Parameters.AddWithValue("token", Digest(token));
        insert.Parameters.AddWithValue("user", user); insert.Parameters.AddWithValue("stamp", Stamp(credential));
        var expiry = (DateTime)(await insert.ExecuteScalarAsync(ct))!;
        await tx.CommitAsync(ct);
        return new Session(user, token, expiry);
    }
    /// <summary>
    /// Same checks as LoginAsync, plus manager=1, but creates no session and uses no transaction;
    /// returns the user number or null.
    /// </summary>
    public async Task<long?> ValidateActiveManagerCredentialsAsync(string loginName, string password, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(loginName) || string.IsNullOrEmpty(password) || loginName.Length > 255 || password.Length > 1024)
            return null;
        await InitializeAsync(ct);
        await using var cn = await Open(ct);
        await using var cmd = new NpgsqlCommand(
@"SELECT us_no FROM pritezo.users
 WHERE upper(us_name)=upper(@name)
   AND coalesce(manager,0)=1
   AND coalesce(us_lock,0)=0 AND coalesce(us_delete,0)=0", cn);
        cmd.Parameters.AddWithValue("name", loginName.Trim());
        object? value = await cmd.ExecuteScalarAsync(ct);
        if (value is null) { DummyVerify(password); return null; }
        long user = Convert.ToInt64(value);
        var credential = await ReadCredential(cn, null, user, ct);
        return credential is not null && Verify(password, credential) ? user : null;
    }
    /// <summary>
    /// Any token not exactly 64 characters is rejected without a query.
    /// </summary>
    public async Task<long?> ValidateAsync(string? token, CancellationToken ct = default)
    {
        if (token is null || token.Length != 64) return null;
        await using var cn = await Open(ct);
        await using var cmd = new NpgsqlCommand(
@"SELECT user_no,credential_stamp FROM public.pritezo_account_sessions
WHERE token_hash=@token AND revoked_at IS NULL AND expires_at>now()", cn);
        cmd.Parameters.AddWithValue("token", Digest(token));
        long user; string stamp;
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            if (!await r.ReadAsync(ct)) return null;
            user = r.GetInt64(0); stamp = r.GetString(1);
        }
        // ReadCredential skips locked users here, so locking a user also makes their live sessions
        // fail validation.
        var credential = await ReadCredential(cn, null, user, ct);
        // A session only counts while the stamp saved at login still equals the stamp of the
        // current credential.
        return credential is not null && Equal(stamp, Stamp(credential)) ? user : null;
    }

    /// <summary>
    /// Sliding renewal: the expiry moves to now plus 90 minutes only while the session is unrevoked
    /// and unexpired, otherwise null is returned.
    /// </summary>
    public async Task<DateTime?> RenewActiveSessionAsync(string token, CancellationToken ct = default)
    {
        await using var cn = await Open(ct);
        await using var cmd = new NpgsqlCommand(
@"UPDATE public.pritezo_account_sessions
   SET expires_at=now()+interval '90 minutes'
 WHERE token_hash=@token AND revoked_at IS NULL AND expires_at>now()
RETURNING expires_at", cn);
        cmd.Parameters.AddWithValue("token", Digest(token));
        object? value = await cmd.ExecuteScalarAsync(ct);
        return value is DateTime expiry ? expiry : null;
    }

    /// <summary>
    /// Repeat logouts or unknown tokens update zero rows and return normally.
    /// </summary>
    public async Task LogoutAsync(string token, CancellationToken ct = default)
    {
        await using var cn = await Open(ct);
        await using var cmd = new NpgsqlCommand(
            "UPDATE public.pritezo_account_sessions SET revoked_at=now() WHERE token_hash=@token AND revoked_at IS NULL", cn);
        cmd.Parameters.AddWithValue("token", Digest(token));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task ChangeOwnPasswordAsync(string token, string currentPassword, string newPassword, CancellationToken ct = default)
    {
        CheckPassword(newPassword);
        // The first validation runs outside the transaction; the token is checked again below
        // under the row lock.
        long? session = await ValidateAsync(token, ct);
        if (session is null) throw Denied();
        long user = session.Value;
        await using var cn = await Open(ct);
        await using var tx = await cn.BeginTransactionAsync(ct);
        // Locks the user row, denying locked or deleted users, so concurrent changes to the same
        // account run one after another.
        await LockUser(cn, tx, user, ct);
        var credential = await ReadCredential(cn, tx, user, ct);
        await using var check = new NpgsqlCommand(
@"SELECT count(*) FROM public.pritezo_account_sessions
WHERE token_hash=@token AND revoked_at IS NULL AND expires_at>now() AND credential_stamp=@stamp", cn, tx);
        check.Parameters.AddWithValue("token", Digest(token));
        check.Parameters.AddWithValue("stamp", credential is null ? "" : Stamp(credential));
        // token_hash is the primary key, so the count is 0 or 1; the session must still carry the
        // stamp of the locked credential, and the current password must verify.
        if (Convert.ToInt64(await check.ExecuteScalarAsync(ct)) != 1 || credential is null || !Verify(currentPassword, credential)) throw Denied();
        // The actor is recorded as the user's own number; SetPassword revokes every session of the
        // user, this one included.
        await SetPassword(cn, tx, user, newPassword, user.ToString(), null, ct);
        await tx.CommitAsync(ct);
    }
    public async Task RecordApprovalAsync(Guid requestId, long user, string deviceId, string proof, string approvedBy, DateTime expiresAt, CancellationToken ct = default, string? expectedStamp = null)
    {
        // Only user 1 may receive a grant; proof must be 64 characters and expiresAt must be of
        // UTC kind, or the call is denied.
        if (user != 1 || requestId == Guid.Empty || string.IsNullOrWhiteSpace(deviceId) || deviceId.Length > 256 || proof is null || proof.Length != 64 || string.IsNullOrWhiteSpace(approvedBy) || approvedBy.Length > 255 || expiresAt.Kind != DateTimeKind.Utc)
            throw Denied();
        await using var cn = await Open(ct);
        await using var tx = await cn.BeginTransactionAsync(ct);
        // LockRecoveryManager ignores us_lock, so a locked manager can still be recovered.
        await LockRecoveryManager(cn, tx, user, ct);
        var credential = await ReadCredential(cn, tx, user, ct, true) ?? throw Denied();
        // When a stamp from the recovery request is passed, a password change since that request
        // makes the approval fail.
        if (expectedStamp is not null && !Equal(expectedStamp, Stamp(credential))) throw Denied();
        // The grant is inserted only if its expiry lies in (now, now + 15 minutes]; for example an
        // expiry 20 minutes ahead inserts nothing and falls to the check below.
        await using var cmd = new NpgsqlCommand(
            @"INSERT INTO public.pritezo_password_reset_grants
    (request_id,user_no,device_id,proof_hash,approved_by,expires_at,credential_stamp)
SELECT @id,@user,@device,@proof,@actor,@expiry,@stamp
WHERE @expiry>now() AND @expiry<=now()+interval '15 minutes'
ON CONFLICT(request_id) DO NOTHING", cn, tx);
        cmd.Parameters.AddWithValue("id", requestId); cmd.Parameters.AddWithValue("user", user);
        cmd.Parameters.AddWithValue("device", deviceId); cmd.Parameters.AddWithValue("proof", Digest(proof)); cmd.Parameters.AddWithValue("actor", approvedBy);
        cmd.Parameters.AddWithValue("expiry", expiresAt); cmd.Parameters.AddWithValue("stamp", Stamp(credential));
        int rows = await cmd.ExecuteNonQueryAsync(ct);
        // Zero rows means either an existing request id or an expiry outside the window; an
        // identical retry passes, anything else is denied.
        if (rows == 0)
        {
            await using var existing = new NpgsqlCommand(
@"SELECT count(*) FROM public.pritezo_password_reset_grants
WHERE request_id=@id AND user_no=@user AND device_id=@device AND proof_hash=@proof
    AND approved_by=@actor", cn, tx);
            existing.Parameters.AddWithValue("id", requestId);
            existing.Parameters.AddWithValue("user", user);
            existing.Parameters.AddWithValue("device", deviceId);
            existing.Parameters.AddWithValue("proof", Digest(proof));
            existing.Parameters.AddWithValue("actor", approvedBy);
            if (Convert.ToInt64(await existing.ExecuteScalarAsync(ct)) != 1) throw Denied();
        }
        await tx.CommitAsync(ct);
    }

    public async Task ResetWithGrantAsync(Guid requestId, long user, string deviceId, string proof, string newPassword, CancellationToken ct = default)
    {
        CheckPassword(newPassword);
        // A proof of the wrong length is denied before any database work.
        if (proof.Length != 64) throw Denied();
        await using var cn = await Open(ct);
        await using var tx = await cn.BeginTransactionAsync(ct);
        await LockRecoveryManager(cn, tx, user, ct);
        // includeLockedManager is true so a locked manager's credential can still be read and
        // replaced.
        var credential = await ReadCredential(cn, tx, user, ct, true) ?? throw Denied();
        // Consumes the grant at most once through used_at IS NULL; it must be unexpired and its
        // stamp must still match, so a password change after approval voids it.
        await using var consume = new NpgsqlCommand(
@"UPDATE public.pritezo_password_reset_grants SET used_at=now()
WHERE request_id=@id AND user_no=@user AND device_id=@device AND proof_hash=@proof
    AND used_at IS NULL AND expires_at>now() AND credential_stamp=@stamp
RETURNING approved_by", cn, tx);
        consume.Parameters.AddWithValue("id", requestId); consume.Parameters.AddWithValue("user", user);
        consume.Parameters.AddWithValue("device", deviceId); consume.Parameters.AddWithValue("proof", Digest(proof)); consume.Parameters.AddWithValue("stamp", Stamp(credential));
        // The approver name from the grant becomes the audit actor for both the password change
        // and the unlock.
        string actor = await consume.ExecuteScalarAsync(ct) is string value ? value : throw Denied();
        await SetPassword(cn, tx, user, newPassword, actor, requestId, ct);
        // Unlocks the user only if still a manager and not deleted, while the audit row is
        // inserted in every case.
        await using var unlock = new NpgsqlCommand(
@"UPDATE pritezo.users SET us_lock=0
WHERE us_no=@user AND coalesce(manager,0)=1 AND coalesce(us_delete,0)=0;
INSERT INTO public.pritezo_account_security_audit(user_no,action,actor,request_id)
VALUES(@user,'MANAGER_UNLOCKED_BY_APPROVED_RECOVERY',@actor,@request);", cn, tx);
        unlock.Parameters.AddWithValue("user", user); unlock.Parameters.AddWithValue("actor", actor);
        unlock.Parameters.AddWithValue("request", requestId);
        await unlock.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Takes the caller's connection and transaction, so all its writes commit or roll back with
    /// the caller's other steps.
    /// </summary>
    internal static async Task SetPassword(NpgsqlConnection cn, NpgsqlTransaction tx, long user, string password, string actor, Guid? requestId, CancellationToken ct)
    {
        CheckPassword(password);
        // A fresh salt on every change gives a new hash, and therefore a new stamp, even when the
        // same password is set again.
        byte[] salt = RandomNumberGenerator.GetBytes(32);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        // One batch upserts the hash, clears the legacy columns, revokes sessions, marks all
        // grants used, writes an audit row and, only for user 1, sets the first-run state to
        // CONFIGURED.
        await using var cmd = new NpgsqlCommand(
@"INSERT INTO public.pritezo_account_credentials(user_no,salt,password_hash,iterations)
VALUES(@user,@salt,@hash,@iterations) ON CONFLICT(user_no) DO UPDATE
SET salt=excluded.salt,password_hash=excluded.password_hash,iterations=excluded.iterations,changed_at=now();
UPDATE pritezo.users SET us_pass1=NULL,us_pass2=NULL WHERE us_no=@user;
UPDATE public.pritezo_account_sessions SET revoked_at=now() WHERE user_no=@user AND revoked_at IS NULL;
UPDATE public.pritezo_password_reset_grants SET used_at=coalesce(used_at,now()) WHERE user_no=@user;
INSERT INTO public.pritezo_account_security_audit(user_no,action,actor,request_id)
VALUES(@user,'PASSWORD_CHANGED_SESSIONS_REVOKED',@actor,@request);
UPDATE public.pritezo_first_run_state SET state='CONFIGURED',changed_at=now()
WHERE id=1 AND @user=1;", cn, tx);
        cmd.Parameters.AddWithValue("user", user); cmd.Parameters.AddWithValue("salt", salt);
        cmd.Parameters.AddWithValue("hash", hash); cmd.Parameters.AddWithValue("iterations", Iterations);
        cmd.Parameters.AddWithValue("actor", actor);
        // Typed explicitly as uuid so a DBNull value still binds to the nullable request_id
        // column.
        cmd.Parameters.Add("request", NpgsqlTypes.NpgsqlDbType.Uuid).Value = requestId ?? (object)DBNull.Value;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Works only for unlocked, undeleted users; the current password is demanded only when the
    /// actor is the user.
    /// </summary>
    internal async Task ChangeForActorAsync(long user, long actor, string? currentPassword, string newPassword, CancellationToken ct)
    {
        CheckPassword(newPassword);
        await InitializeAsync(ct);
        await using var cn = await Open(ct);
        await using var tx = await cn.BeginTransactionAsync(ct);
        await LockUser(cn, tx, user, ct);
        var credential = await ReadCredential(cn, tx, user, ct) ?? throw Denied();
        if (actor == user && !Verify(currentPassword ?? "", credential)) throw Denied();
        await SetPassword(cn, tx, user, newPassword, actor.ToString(), null, ct);
        await tx.CommitAsync(ct);
    }

    public async Task<bool> BeginRecoveryAsync(Guid id, string proof, string loginName, CancellationToken ct)
    {
        await InitializeAsync(ct);
        // Requires a non-empty id and a 64-character hex proof, and returns false rather than
        // throwing on bad input.
        if (id == Guid.Empty || proof is null || proof.Length != 64 || !proof.All(Uri.IsHexDigit) ||
            string.IsNullOrWhiteSpace(loginName) || loginName.Length > 255) return false;
        await using var cn = await Open(ct);
        await using var tx = await cn.BeginTransactionAsync(ct);
        // Matches the name only against user 1 as an undeleted manager; any other name returns
        // false without a record.
        await using var query = new NpgsqlCommand(
            "SELECT us_name FROM pritezo.users WHERE us_no=1 AND upper(us_name)=upper(@name) AND coalesce(manager,0)=1 AND coalesce(us_delete,0)=0 FOR UPDATE", cn, tx);
        query.Parameters.AddWithValue("name", loginName.Trim());
        if (await query.ExecuteScalarAsync(ct) is not string name) return false;
        // Denies if user 1 has no readable credential row.
        var credential = await ReadCredential(cn, tx, 1, ct, true) ?? throw Denied();
        await using var insert = new NpgsqlCommand(
@"INSERT INTO public.pritezo_password_recovery_requests(request_id,proof_hash,credential_stamp,user_name)
VALUES(@id,@proof,@stamp,@name) ON CONFLICT(request_id) DO NOTHING;", cn, tx);
        insert.Parameters.AddWithValue("id", id); insert.Parameters.AddWithValue("proof", Digest(proof));
        insert.Parameters.AddWithValue("stamp", Stamp(credential)); insert.Parameters.AddWithValue("name", name);
        // An existing id is left unchanged; the re-read below then returns false unless the stored
        // proof matches.
        await insert.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
        // Confirms the stored request through the same lookup later steps use, so true means
        // RecoveryStampAsync will currently succeed.
        return await RecoveryStampAsync(id, proof, ct) is not null;
    }

    /// <summary>
    /// Returns the stamp only for a request under 45 minutes old whose stamp still equals user 1's
    /// current credential; otherwise null.
    /// </summary>
    public async Task<string?> RecoveryStampAsync(Guid id, string proof, CancellationToken ct)
    {
        await InitializeAsync(ct);
        if (proof is null || proof.Length != 64) return null;
        await using var cn = await Open(ct);
        await using var cmd = new NpgsqlCommand(
@"SELECT credential_stamp FROM public.pritezo_password_recovery_requests
WHERE request_id=@id AND proof_hash=@proof AND created_at>now()-interval '45 minutes'", cn);
        cmd.Parameters.AddWithValue("id", id); cmd.Parameters.AddWithValue("proof", Digest(proof));
        string? stamp = await cmd.ExecuteScalarAsync(ct) as string;
        var credential = await ReadCredential(cn, null, 1, ct, true);
        return stamp is not null && credential is not null && Equal(stamp, Stamp(credential)) ? stamp : null;
    }

    /// <summary>
    /// LEFT JOIN keeps users without a hash row, returning null salt and hash and 0 iterations,
    /// with a null legacy value read as empty.
    /// </summary>
    private static async Task<Credential?> ReadCredential(NpgsqlConnection cn, NpgsqlTransaction? tx, long user, CancellationToken ct, bool includeLockedManager = false)
    {
        await using var cmd = new NpgsqlCommand(
@"SELECT coalesce(u.us_pass1,''),c.salt,c.password_hash,coalesce(c.iterations,0)
FROM pritezo.users u LEFT JOIN public.pritezo_account_credentials c ON c.user_no=u.us_no
WHERE u.us_no=@user AND coalesce(u.us_delete,0)=0
  AND (coalesce(u.us_lock,0)=0 OR (@include_locked AND coalesce(u.manager,0)=1 AND u.us_no=1))", cn, tx);
        cmd.Parameters.AddWithValue("user", user);
        cmd.Parameters.AddWithValue("include_locked", includeLockedManager);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? new Credential(r.GetString(0), r.IsDBNull(1) ? null : (byte[])r[1],
            r.IsDBNull(2) ? null : (byte[])r[2], r.GetInt32(3)) : null;
    }
    /// <summary>
    /// With both hash and salt present, recomputes PBKDF2 using the stored iteration count and
    /// compares in fixed time.
    /// </summary>
    private static bool Verify(string password, Credential c)
    {
        if (c.Hash is not null && c.Salt is not null)
            return CryptographicOperations.FixedTimeEquals(c.Hash,
                Rfc2898DeriveBytes.Pbkdf2(password, c.Salt, c.Iterations, HashAlgorithmName.SHA256, 32));
        // Without a hash the dummy derivation keeps timing similar, then the legacy value is
        // compared ignoring case; an empty legacy value never matches.
        DummyVerify(password);
        return c.Legacy.Length > 0 && Equal(password.ToUpperInvariant(), c.Legacy.ToUpperInvariant());
    }
    private static void DummyVerify(string password) =>
        Rfc2898DeriveBytes.Pbkdf2(password, new byte[32], Iterations, HashAlgorithmName.SHA256, 32);
    /// <summary>
    /// Changes whenever the legacy value or the hash changes; for a user with no hash row it
    /// depends on the legacy value alone.
    /// </summary>
    private static string Stamp(Credential c) => Digest(c.Legacy + ":" + (c.Hash is null ? "" : Convert.ToHexString(c.Hash)));
    /// <summary>
    /// Upper-case hex of SHA-256 over the UTF-8 bytes, always 64 characters.
    /// </summary>
    private static string Digest(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Digesting both sides first gives FixedTimeEquals inputs of equal length, whatever the
    /// lengths of a and b.
    /// </summary>
    private static bool Equal(string a, string b) => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Digest(a)), Encoding.UTF8.GetBytes(Digest(b)));
    private static void CheckPassword(string value)
    {
        // Length is counted in UTF-16 code units, and a whitespace-only value fails even when it
        // is 4 characters or longer.
        if (string.IsNullOrWhiteSpace(value) || value.Length < 4 || value.Length > 128)
            throw new ArgumentException("كلمة المرور الجديدة من 4 إلى 128 خانة؛ يمكن استخدام أرقام فقط أو حروف فقط دون اشتراط رموز.");
    }
    /// <summary>
    /// Every authorization failure in this class produces this same exception and message.
    /// </summary>
    private static UnauthorizedAccessException Denied() => new("AUTHORIZATION_INVALID_OR_EXPIRED");
    /// <summary>
    /// Row-locks the user inside the caller's transaction and denies when the user is locked,
    /// deleted or missing.
    /// </summary>
    private static async Task LockUser(NpgsqlConnection cn, NpgsqlTransaction tx, long user, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand("SELECT us_no FROM pritezo.users WHERE us_no=@user AND coalesce(us_lock,0)=0 AND coalesce(us_delete,0)=0 FOR UPDATE", cn, tx);
        cmd.Parameters.AddWithValue("user", user);
        if (await cmd.ExecuteScalarAsync(ct) is null) throw Denied();
    }

    /// <summary>
    /// Row-locks user 1 as an undeleted manager regardless of us_lock; any other user number is
    /// denied.
    /// </summary>
    private static async Task LockRecoveryManager(NpgsqlConnection cn, NpgsqlTransaction tx, long user, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(
            "SELECT us_no FROM pritezo.users WHERE us_no=@user AND us_no=1 AND coalesce(manager,0)=1 AND coalesce(us_delete,0)=0 FOR UPDATE", cn, tx);
        cmd.Parameters.AddWithValue("user", user);
        if (await cmd.ExecuteScalarAsync(ct) is null) throw Denied();
    }
    /// <summary>
    /// Disposes the connection if opening fails; on success the caller owns and disposes it.
    /// </summary>
    private async Task<NpgsqlConnection> Open(CancellationToken ct)
    {
        var cn = new NpgsqlConnection(connectionString);
        try { await cn.OpenAsync(ct); return cn; }
        catch { await cn.DisposeAsync(); throw; }
    }
    /// <summary>
    /// Legacy is the us_pass1 value or empty; Salt and Hash are null when the user has no row in
    /// the credentials table.
    /// </summary>
    private sealed record Credential(string Legacy, byte[]? Salt, byte[]? Hash, int Iterations);
}
