/*
 * Manages the lifecycle of the ZATCA EGS unit rows in PostgreSQL: reading the latest unit's state,
 * pausing, resuming or retiring it, and transferring the business to a new owner. Every public
 * call first checks that the user is an unlocked, undeleted manager. Each state change also needs
 * an exact confirmation phrase and a reason of at least five trimmed characters, checked before
 * any database work. State changes then run in one serializable transaction that locks the current
 * unit through CurrentIdAsync, updates it, cancels queued outbox entries as needed and writes
 * lifecycle event rows. After commit the result is re-read through GetAsync on a fresh connection.
 */
using Microsoft.Extensions.Configuration;
using Npgsql;
using NpgsqlTypes;
namespace DalviVex.Api.Zatca;

public sealed class ZatcaConnectionLifecycleService
{
    private readonly string connectionString;

    public ZatcaConnectionLifecycleService(IConfiguration configuration)
    {
        // Construction fails when PostgreSQL:ConnectionString is absent, so a missing setting
        // shows up when the service is created, not on a later call.
        connectionString = configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("PostgreSQL connection string is not configured.");
    }

    public async Task<ZatcaLifecycleStatus> GetAsync(long userNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(connectionString);
        await cn.OpenAsync(ct);
        // The manager check runs before any read, so a non-manager gets
        // UnauthorizedAccessException and sees no unit data.
        await RequireManagerAsync(cn, userNo, ct);
        await using var c = cn.CreateCommand();
        // Takes the most recently updated unit of any status, including retired or transferred
        // ones, with the highest id breaking ties; the column order must match the ordinals Map
        // reads.
        c.CommandText = "SELECT id,lifecycle_status,enabled,auto_send,paused_at,retired_at,lifecycle_reason FROM pritezo.zatca_egs_units ORDER BY updated_at DESC,id DESC LIMIT 1";
        await using var r = await c.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
        // An empty units table yields ZATCA_SETUP_NOT_FOUND.
        if (!await r.ReadAsync(ct)) throw new InvalidOperationException("ZATCA_SETUP_NOT_FOUND");
        return Map(r);
    }

    public Task<ZatcaLifecycleStatus> PauseAsync(ZatcaLifecycleActionRequest x, CancellationToken ct)
        => ChangeAsync(x, "PAUSED", false, false, "PAUSE", false, ct);

    /// <summary>
    /// Resume turns both flags back on, but only when the unit holds an active, unrevoked,
    /// unexpired PRODUCTION certificate.
    /// </summary>
    public Task<ZatcaLifecycleStatus> ResumeAsync(ZatcaLifecycleActionRequest x, CancellationToken ct)
        => ChangeAsync(x, "ACTIVE", true, true, "RESUME", true, ct);

    /// <summary>
    /// Retire stops sending and marks the unit REVOCATION_REQUIRED, and the SQL stamps retired_at.
    /// </summary>
    public Task<ZatcaLifecycleStatus> RetireAsync(ZatcaLifecycleActionRequest x, CancellationToken ct)
        => ChangeAsync(x, "REVOCATION_REQUIRED", false, false, "RETIRE", false, ct);

    private async Task<ZatcaLifecycleStatus> ChangeAsync(ZatcaLifecycleActionRequest x, string status, bool enabled,
        bool auto, string action, bool requireProductionCertificate, CancellationToken ct)
    {
        // Input checks come before opening a connection, so a wrong phrase or a reason such as "
        // ok " (two characters after trimming) fails without touching the database.
        RequireConfirmation(x.Confirmation, action);
        if (string.IsNullOrWhiteSpace(x.Reason) || x.Reason.Trim().Length < 5)
            throw new InvalidOperationException("ZATCA_LIFECYCLE_REASON_REQUIRED");
        await using var cn = new NpgsqlConnection(connectionString);
        await cn.OpenAsync(ct);
        await RequireManagerAsync(cn, x.UserNo, ct);
        // Serializable isolation plus the FOR UPDATE lock taken in CurrentIdAsync keep two
        // concurrent lifecycle changes on the same unit from interleaving: the second waits on the
        // lock or fails.
        await using var tx = await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // Only units that are not RETIRED or TRANSFERRED are eligible, so a transferred-out unit
        // cannot be paused or resumed here.
        var id = await CurrentIdAsync(cn, tx, ct);
        if (requireProductionCertificate)
        {
            await using var q0 = cn.CreateCommand();
            q0.Transaction = tx;
            q0.CommandText = "SELECT EXISTS(SELECT 1 FROM pritezo.zatca_certificates WHERE egs_unit_id=@id AND certificate_kind='PRODUCTION' AND is_active AND revoked_at IS NULL AND valid_to>now())";
            q0.Parameters.AddWithValue("id", NpgsqlDbType.Bigint, id);
            // A false EXISTS aborts before any update, and the uncommitted transaction is
            // discarded when it is disposed.
            if (!Convert.ToBoolean(await q0.ExecuteScalarAsync(ct))) throw new InvalidOperationException("ZATCA_ACTIVE_PRODUCTION_CSID_REQUIRED");
        }
        // When enabling, the last UPDATE cancels queued invoices issued before sending_started_at.
        // For example, with sending_started_at at 10:00, a READY row created at 09:59 or one whose
        // sale has no fs_datetime is cancelled. Activity matching is skipped when the unit's
        // activity_no is NULL or 0.
        await using (var q = cn.CreateCommand())
        {
            q.Transaction = tx;
            // The statements run in order inside the transaction. The CTE captures the row as JSON
            // before the update (old) and after it (upd) in one statement, and the INSERT joins
            // them into a single audit event. sending_started_at is set only the first time the
            // unit is enabled, so later resumes keep the original start. When disabling, the next
            // UPDATE cancels every READY or RETRY_SCHEDULED outbox row, not only this unit's. When
            // enabling, the last UPDATE sees the sending_started_at already written by the first
            // statement.
            q.CommandText = @"WITH old AS (SELECT to_jsonb(e.*) j FROM pritezo.zatca_egs_units e WHERE id=@id FOR UPDATE),
upd AS (UPDATE pritezo.zatca_egs_units SET lifecycle_status=@status,enabled=@enabled,auto_send=@auto,
          sending_started_at=CASE WHEN @enabled THEN COALESCE(sending_started_at,now()) ELSE sending_started_at END,
          paused_at=CASE WHEN @status='PAUSED' THEN now() ELSE paused_at END,
          retired_at=CASE WHEN @status='REVOCATION_REQUIRED' THEN now() ELSE retired_at END,
          lifecycle_reason=@reason,updated_at=now() WHERE id=@id RETURNING to_jsonb(zatca_egs_units.*) j)
INSERT INTO pritezo.zatca_connection_lifecycle_events(egs_unit_id,user_no,action,reason,previous_state,new_state)
SELECT @id,@user,@action,@reason,old.j,upd.j FROM old,upd;
UPDATE pritezo.zatca_outbox SET status='CANCELLED',updated_at=now(),last_error_code='ZATCA_CONNECTION_STOPPED',last_error_message='أوقف مسؤول النظام الربط.'
 WHERE @enabled=false AND status IN('READY','RETRY_SCHEDULED');
UPDATE pritezo.zatca_outbox o SET status='CANCELLED',updated_at=now(),
       last_error_code='BEFORE_ZATCA_ACTIVATION',
       last_error_message='Invoice was issued before ZATCA sending was activated.'
  FROM pritezo.fwatir_sale f,pritezo.zatca_egs_units e
 WHERE @enabled AND e.id=@id AND f.fs_no=o.invoice_no
   AND o.status IN ('READY','RETRY_SCHEDULED') AND e.sending_started_at IS NOT NULL
   AND (e.activity_no=f.act_no OR e.activity_no IS NULL OR e.activity_no=0)
   AND (o.created_at<e.sending_started_at OR f.fs_datetime IS NULL
        OR (f.fs_datetime AT TIME ZONE 'Asia/Riyadh')<e.sending_started_at);";
            q.Parameters.AddWithValue("id", NpgsqlDbType.Bigint, id);
            q.Parameters.AddWithValue("status", NpgsqlDbType.Varchar, status);
            // @enabled drives the sending_started_at CASE, and each of the two outbox UPDATEs
            // guards on it in its WHERE clause, so only one of them applies per call.
            q.Parameters.AddWithValue("enabled", NpgsqlDbType.Boolean, enabled);
            q.Parameters.AddWithValue("auto", NpgsqlDbType.Boolean, auto);
            // The same trimmed reason is stored on the unit and in the event row.
            q.Parameters.AddWithValue("reason", NpgsqlDbType.Text, x.Reason.Trim());
            q.Parameters.AddWithValue("user", NpgsqlDbType.Bigint, x.UserNo);
            q.Parameters.AddWithValue("action", NpgsqlDbType.Varchar, action);
            await q.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
        // The re-read runs on a new connection after commit, so it returns committed data and
        // repeats the manager check.
        return await GetAsync(x.UserNo, ct);
    }

    public async Task<ZatcaLifecycleStatus> TransferAsync(ZatcaTransferRequest x, CancellationToken ct)
    {
        RequireConfirmation(x.Confirmation, "TRANSFER");
        // The VAT number must be exactly 15 characters, all digits, so a 14-digit value is
        // rejected; char.IsDigit accepts any Unicode decimal digit, not only 0-9.
        if (x.NewVatNumber.Length != 15 || !x.NewVatNumber.All(char.IsDigit)) throw new InvalidOperationException("ZATCA_NEW_VAT_INVALID");
        // The organization and branch names must not be blank, and the reason must keep at least
        // five characters after trimming.
        if (string.IsNullOrWhiteSpace(x.NewOrganizationName) || string.IsNullOrWhiteSpace(x.NewBranchName) || x.Reason.Trim().Length < 5)
            throw new InvalidOperationException("ZATCA_TRANSFER_FIELDS_REQUIRED");
        await using var cn = new NpgsqlConnection(connectionString);
        await cn.OpenAsync(ct);
        await RequireManagerAsync(cn, x.UserNo, ct);
        await using var tx = await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // Locks the unit the transfer moves away from: the newest one not already retired or
        // transferred.
        var oldId = await CurrentIdAsync(cn, tx, ct);
        await using var c = cn.CreateCommand();
        c.Transaction = tx;
        // The statements run in order. The old unit is switched off and marked TRANSFERRED. All
        // its certificates are deactivated, keeping any existing revoked_at. Every pending outbox
        // row is cancelled regardless of unit. A new DRAFT unit is then cloned from the old one,
        // with the new VAT as organization_identifier, the new branch and organization names, the
        // PRODUCTION environment, both flags false, and NULL activity and serial number.
        c.CommandText = @"UPDATE pritezo.zatca_egs_units SET enabled=false,auto_send=false,lifecycle_status='TRANSFERRED',retired_at=now(),lifecycle_reason=@reason,updated_at=now() WHERE id=@old;
UPDATE pritezo.zatca_certificates SET is_active=false,revoked_at=COALESCE(revoked_at,now()) WHERE egs_unit_id=@old;
UPDATE pritezo.zatca_outbox SET status='CANCELLED',updated_at=now(),last_error_code='BUSINESS_TRANSFERRED',last_error_message='تم نقل النشاط إلى مالك جديد.' WHERE status IN('READY','RETRY_SCHEDULED');
INSERT INTO pritezo.zatca_egs_units(activity_no,environment,common_name,organization_identifier,organization_unit_name,organization_name,country_code,invoice_type_flags,location_address,industry_business_category,serial_number,enabled,auto_send,lifecycle_status,lifecycle_reason)
SELECT NULL,'PRODUCTION',common_name,@vat,@branch,@org,country_code,invoice_type_flags,location_address,industry_business_category,NULL,false,false,'DRAFT',@reason FROM pritezo.zatca_egs_units WHERE id=@old RETURNING id;";
        c.Parameters.AddWithValue("old", NpgsqlDbType.Bigint, oldId);
        c.Parameters.AddWithValue("vat", NpgsqlDbType.Varchar, x.NewVatNumber);
        c.Parameters.AddWithValue("branch", NpgsqlDbType.Varchar, x.NewBranchName.Trim());
        c.Parameters.AddWithValue("org", NpgsqlDbType.Varchar, x.NewOrganizationName.Trim());
        c.Parameters.AddWithValue("reason", NpgsqlDbType.Text, x.Reason.Trim());
        // newId is the id returned by the INSERT's RETURNING clause.
        var newId = Convert.ToInt64(await c.ExecuteScalarAsync(ct));
        await using var e = cn.CreateCommand();
        e.Transaction = tx;
        // Writes a paired audit trail: TRANSFER_OUT on the old unit and TRANSFER_IN on the new
        // one, each pointing at the other's id.
        e.CommandText = "INSERT INTO pritezo.zatca_connection_lifecycle_events(egs_unit_id,user_no,action,reason,previous_state,new_state) VALUES(@old,@user,'TRANSFER_OUT',@reason,jsonb_build_object('egsUnitId',@old),jsonb_build_object('newEgsUnitId',@new)),(@new,@user,'TRANSFER_IN',@reason,jsonb_build_object('oldEgsUnitId',@old),jsonb_build_object('egsUnitId',@new,'status','DRAFT'))";
        e.Parameters.AddWithValue("old", NpgsqlDbType.Bigint, oldId); e.Parameters.AddWithValue("new", NpgsqlDbType.Bigint, newId); e.Parameters.AddWithValue("user", NpgsqlDbType.Bigint, x.UserNo); e.Parameters.AddWithValue("reason", NpgsqlDbType.Text, x.Reason.Trim());
        await e.ExecuteNonQueryAsync(ct);
        // The commit makes the retirement and the new draft visible together; if any earlier step
        // throws, none of them is kept.
        await tx.CommitAsync(ct); return await GetAsync(x.UserNo, ct);
    }

    private static void RequireConfirmation(string? value, string action)
    {
        // Each action code maps to a fixed Arabic phrase the user must type; any other code
        // expects the code text itself.
        var expected = action switch { "PAUSE" => "إيقاف الربط", "RESUME" => "استئناف الربط", "RETIRE" => "فك الربط", "TRANSFER" => "نقل النشاط", _ => action };
        // Only surrounding whitespace is forgiven, and the rest must match exactly by ordinal
        // comparison; a null confirmation never matches.
        if (!string.Equals(value?.Trim(), expected, StringComparison.Ordinal)) throw new InvalidOperationException("ZATCA_CONFIRMATION_TEXT_INVALID");
    }

    private static async Task<long> CurrentIdAsync(NpgsqlConnection cn, NpgsqlTransaction tx, CancellationToken ct)
    {
        await using var c = cn.CreateCommand(); c.Transaction = tx;
        // FOR UPDATE holds the row lock until the caller's transaction ends. The ordering mirrors
        // GetAsync, but RETIRED and TRANSFERRED units are skipped, while REVOCATION_REQUIRED units
        // can still be selected.
        c.CommandText = "SELECT id FROM pritezo.zatca_egs_units WHERE lifecycle_status NOT IN('RETIRED','TRANSFERRED') ORDER BY updated_at DESC,id DESC LIMIT 1 FOR UPDATE";
        // ExecuteScalarAsync yields null when no row matches, and that null becomes
        // ZATCA_SETUP_NOT_FOUND.
        return Convert.ToInt64(await c.ExecuteScalarAsync(ct) ?? throw new InvalidOperationException("ZATCA_SETUP_NOT_FOUND"));
    }

    private static async Task RequireManagerAsync(NpgsqlConnection cn, long user, CancellationToken ct)
    {
        await using var c = cn.CreateCommand();
        // A manager here has us_lock and us_delete at 0 or NULL and manager equal to 1; an unknown
        // user number gives false.
        c.CommandText = "SELECT EXISTS(SELECT 1 FROM pritezo.users WHERE us_no=@u AND COALESCE(us_lock,0)=0 AND COALESCE(us_delete,0)=0 AND COALESCE(manager,0)=1)";
        c.Parameters.AddWithValue("u", NpgsqlDbType.Bigint, user);
        // Permission failure throws UnauthorizedAccessException, a different type from the
        // InvalidOperationException used for validation and setup errors.
        if (!Convert.ToBoolean(await c.ExecuteScalarAsync(ct))) throw new UnauthorizedAccessException("ZATCA_MANAGER_PERMISSION_REQUIRED");
    }

    private static ZatcaLifecycleStatus Map(NpgsqlDataReader r)
    {
        // The ordinals follow GetAsync's SELECT, from 0 for id to 6 for reason, and NULL
        // timestamps or reason become null. The revocation flag is true only for
        // REVOCATION_REQUIRED. The guidance text is one of three fixed Arabic messages, chosen for
        // REVOCATION_REQUIRED, for TRANSFERRED, or for any other status.
        var status = r.GetString(1);
        return new(r.GetInt64(0), status, r.GetBoolean(2), r.GetBoolean(3), r.IsDBNull(4) ? null : r.GetFieldValue<DateTimeOffset>(4), r.IsDBNull(5) ? null : r.GetFieldValue<DateTimeOffset>(5), r.IsDBNull(6) ? null : r.GetString(6), status == "REVOCATION_REQUIRED", status == "REVOCATION_REQUIRED" ? "أوقف النظام الإرسال. أكمل سحب CSID من بوابة فاتورة، ثم أنشئ جهازاً وشهادة جديدين." : status == "TRANSFERRED" ? "احتُفظ بتاريخ المالك السابق وبدأ ملف ربط مستقل للمالك الجديد." : "يمكن إدارة الربط بأمان من هذه الشاشة.");
    }
}
