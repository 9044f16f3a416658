/*
 * Stores and reads company report settings, VAT operation switches, the default VAT rate and the
 * invoice-sending switch of the active EGS unit in PostgreSQL. Each public method opens its own
 * connection. Each save wraps its writes in a read-committed transaction, rolls back and rethrows
 * on any failure, and after commit returns fresh data from the matching getter. The sending switch
 * is guarded by a form-permission check and a readiness query, and it also cancels queued outbox
 * rows for invoices issued before sending began.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;
using DalviVex.Api.Services;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<CompanySettings> SaveCompanySettingsAsync(CompanySettingsSaveRequest x, CancellationToken ct)
    {
        // Saves the company settings as a single upsert that chooses between INSERT and UPDATE,
        // then returns the stored state by calling GetCompanySettingsAsync after the commit.
        await using var cn=new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // Runs before the transaction begins, so the SHOW_CASHIER_LOGO column already exists when
        // the statement below names it.
        await EnsureCompanySettingsColumnsAsync(cn,ct);
        await using var tx=cn.BeginTransaction(IsolationLevel.ReadCommitted);
        try
        {
            await using var count=cn.CreateCommand();
            count.Transaction=tx;count.CommandText="SELECT COUNT(*) FROM AD_REPORT";
            // The row count decides the statement. With zero rows an INSERT creates the first row;
            // otherwise the unfiltered UPDATE applies to each existing row.
            var exists=Convert.ToInt32((await count.ExecuteScalarAsync(ct))?.ToString()??"0")>0;
            await using var c=cn.CreateCommand();c.Transaction=tx;
            // Null values become DBNull.Value, so an omitted request field clears its column
            // instead of leaving the old value.
            void Add(string name,NpgsqlDbType type,object? value)=>c.Parameters.Add(name,type).Value=value??DBNull.Value;
            c.CommandText=exists?"UPDATE AD_REPORT SET RE_ARABIC=:AR,RE_ENGLISH=:EN,H_NAME=:HN,PRANCE=:BR,ACT_NO=:ACT,H_BILL=:FOOT,VAT_NO=:VAT,SEJEL_CO=:CR,IDNO=:IDN,BLD_NO=:BLDN,CITY=:CITY,ZONE=:ZONE,STREAT=:STREET,BUILDING=:BUILDING,POSTAL=:POSTAL,ANOTHER=:OTHER,VATID=:VATID,SHOW_CASHIER_LOGO=:CASHIER_LOGO":"INSERT INTO AD_REPORT(RE_ARABIC,RE_ENGLISH,H_NAME,PRANCE,ACT_NO,H_BILL,VAT_NO,SEJEL_CO,IDNO,BLD_NO,CITY,ZONE,STREAT,BUILDING,POSTAL,ANOTHER,VATID,SHOW_CASHIER_LOGO) VALUES(:AR,:EN,:HN,:BR,:ACT,:FOOT,:VAT,:CR,:IDN,:BLDN,:CITY,:ZONE,:STREET,:BUILDING,:POSTAL,:OTHER,:VATID,:CASHIER_LOGO)";
            // ActivityNo falls back to 1 when absent. ShowCashierLogo is stored as 1 unless it is
            // explicitly false, so null gives 1 and false gives 0. Only the two names are trimmed.
            Add("AR",NpgsqlDbType.Varchar,x.ArabicName?.Trim());Add("EN",NpgsqlDbType.Varchar,x.EnglishName?.Trim());Add("HN",NpgsqlDbType.Varchar,x.HeaderName);Add("BR",NpgsqlDbType.Varchar,x.Branch);Add("ACT",NpgsqlDbType.Bigint,x.ActivityNo ?? 1L);Add("FOOT",NpgsqlDbType.Varchar,x.InvoiceFooter);Add("VAT",NpgsqlDbType.Varchar,x.TaxNo);Add("CR",NpgsqlDbType.Varchar,x.CommercialRegister);Add("IDN",NpgsqlDbType.Varchar,x.IdNo);Add("BLDN",NpgsqlDbType.Varchar,x.BuildingNo);Add("CITY",NpgsqlDbType.Varchar,x.City);Add("ZONE",NpgsqlDbType.Varchar,x.Zone);Add("STREET",NpgsqlDbType.Varchar,x.Street);Add("BUILDING",NpgsqlDbType.Varchar,x.Building);Add("POSTAL",NpgsqlDbType.Varchar,x.PostalCode);Add("OTHER",NpgsqlDbType.Varchar,x.AdditionalNo);Add("VATID",NpgsqlDbType.Varchar,x.VatId);Add("CASHIER_LOGO",NpgsqlDbType.Smallint,x.ShowCashierLogo!=false?1:0);await c.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);return await GetCompanySettingsAsync(ct);
        }
        catch{await tx.RollbackAsync(ct);throw;}
    }
    /// <summary>
    /// The check is idempotent through IF NOT EXISTS. The column defaults to 0, so rows that
    /// existed before it was added read as logo hidden.
    /// </summary>
    private static async Task EnsureCompanySettingsColumnsAsync(NpgsqlConnection cn,CancellationToken ct){await using var c=cn.CreateCommand();c.CommandText="ALTER TABLE AD_REPORT ADD COLUMN IF NOT EXISTS SHOW_CASHIER_LOGO SMALLINT DEFAULT 0";await c.ExecuteNonQueryAsync(ct);}
    public async Task<IReadOnlyList<VatOperationRow>> GetVatOperationsAsync(CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
        var rows=new List<VatOperationRow>();
        await using var c=cn.CreateCommand();
        // A missing name falls back to the text form of ID_NO, and a null STATE counts as 0,
        // meaning disabled.
        c.CommandText="SELECT ID_NO,COALESCE(ID_NAME,TO_CHAR(ID_NO)),ACC_NO,COALESCE(STATE,0) FROM INIT_TEX ORDER BY ID_NO";
        await using var r=await c.ExecuteReaderAsync(ct);
        while(await r.ReadAsync(ct))
            rows.Add(new VatOperationRow(Convert.ToInt64(r.GetValue(0).ToString()),r.GetValue(1).ToString()!,r.IsDBNull(2)?null:Convert.ToInt64(r.GetValue(2).ToString()),Convert.ToInt32(r.GetValue(3).ToString())==1));
        return rows;
    }
    public async Task<IReadOnlyList<VatOperationRow>> SaveVatOperationsAsync(VatOperationsSaveRequest x,CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
        await using var tx=cn.BeginTransaction(IsolationLevel.ReadCommitted);
        // All operations update in one transaction, so a failure on any row rolls back the whole
        // list. An unknown Id updates no rows without raising an error. An Enabled value of null
        // is treated as enabled and stored as 1.
        try{foreach(var o in x.Operations){await using var c=cn.CreateCommand();c.Transaction=tx;c.CommandText="UPDATE INIT_TEX SET STATE=:S WHERE ID_NO=:N";c.Parameters.Add("S",NpgsqlDbType.Integer).Value=o.Enabled!=false?1:0;c.Parameters.Add("N",NpgsqlDbType.Bigint).Value=o.Id;await c.ExecuteNonQueryAsync(ct);}await tx.CommitAsync(ct);}catch{await tx.RollbackAsync(ct);throw;}
        return await GetVatOperationsAsync(ct);
    }
    public async Task<VatSettings> GetVatSettingsAsync(CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
        decimal rate=0;
        // The rate is the largest DEF value, or 0 when the table is empty. For example, rows 0 and
        // 15 give a rate of 15.
        await using(var c=cn.CreateCommand()){c.CommandText="SELECT COALESCE(MAX(DEF),0) FROM DEFAULT_VAT";rate=Convert.ToDecimal((await c.ExecuteScalarAsync(ct))?.ToString()??"0");}
        // VAT counts as enabled only when the rate is positive. The item count is returned
        // alongside it.
        await using(var c=cn.CreateCommand()){c.CommandText="SELECT COUNT(*) FROM ITEMS";var count=Convert.ToInt64((await c.ExecuteScalarAsync(ct))?.ToString()??"0");return new VatSettings(rate,rate>0,count);}
    }

    public async Task<ZatcaSendingSettings> GetZatcaSendingSettingsAsync(long userNo,CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
        // The caller needs query permission on the ZATCA link settings form before any unit data
        // is read.
        await RequireFormPermissionAsync(cn,userNo,"zatca_link_settings","query",ct,null);
        // These defaults describe the case where no EGS unit row qualifies: not enabled, not
        // existing, no certificate, and the not-configured label.
        var enabled=false;var exists=false;var certificateReady=false;var state="غير مهيأة";
        // Picks the most recently updated unit that is not retired or transferred. Column 4
        // reports whether the unit has an active, unrevoked, unexpired production certificate with
        // both secret ids set.
        await using var c=cn.CreateCommand();c.CommandText=@"SELECT E.enabled,E.auto_send,E.last_worker_heartbeat,E.environment,
       EXISTS(SELECT 1 FROM ZATCA_CERTIFICATES C
               WHERE C.EGS_UNIT_ID=E.ID AND C.CERTIFICATE_KIND='PRODUCTION'
                 AND C.IS_ACTIVE AND C.REVOKED_AT IS NULL AND C.VALID_TO>now()
                 AND C.PRIVATE_KEY_SECRET_ID IS NOT NULL AND C.CSID_SECRET_ID IS NOT NULL)
  FROM ZATCA_EGS_UNITS E
 WHERE COALESCE(lifecycle_status,'DRAFT') NOT IN ('RETIRED','TRANSFERRED')
 ORDER BY updated_at DESC,id DESC LIMIT 1";
        await using var r=await c.ExecuteReaderAsync(ct);
        // Sending counts as enabled only when both enabled and auto_send are true. The label is
        // chosen in order: stopped, then waiting when there is no heartbeat, then not responding
        // when the heartbeat is over two minutes old, then running with the environment appended.
        // For example, a heartbeat three minutes old gives the not-responding label.
        if(await r.ReadAsync(ct)){exists=true;enabled=r.GetBoolean(0)&&r.GetBoolean(1);certificateReady=r.GetBoolean(4);DateTime? heartbeat=r.IsDBNull(2)?null:r.GetDateTime(2);state=!enabled?"متوقفة":heartbeat is null?"بانتظار تشغيل الخدمة":DateTime.UtcNow-heartbeat.Value.ToUniversalTime()>TimeSpan.FromMinutes(2)?"الخدمة لا تستجيب":"تعمل - "+r.GetString(3);}
        return new ZatcaSendingSettings(enabled,state,exists,certificateReady);
    }

    public async Task<ZatcaSendingSettings> SaveZatcaSendingSettingsAsync(ZatcaSendingSaveRequest x,CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
        await using var tx=cn.BeginTransaction(IsolationLevel.ReadCommitted);
        try
        {
            // The user must pass the active-user check and hold update permission. Both checks run
            // inside the transaction, so a rejection rolls back everything.
            await EnsureActiveZatcaUserAsync(cn,x.UserNo,ct);
            await RequireFormPermissionAsync(cn,x.UserNo,"zatca_link_settings","update",ct,tx);
            // Ensure the database has the activation-time column
            // before the transactional switch updates it.
            await using var schema=cn.CreateCommand();schema.Transaction=tx;
            schema.CommandText="ALTER TABLE ZATCA_EGS_UNITS ADD COLUMN IF NOT EXISTS SENDING_STARTED_AT timestamp with time zone";
            await schema.ExecuteNonQueryAsync(ct);
            long egsId;string environment;
            await using(var unit=cn.CreateCommand())
            {
                unit.Transaction=tx;
                // FOR UPDATE locks the chosen unit row until commit, so concurrent switches on the
                // same unit run one after another.
                unit.CommandText=@"SELECT id,environment FROM ZATCA_EGS_UNITS
 WHERE COALESCE(lifecycle_status,'DRAFT') NOT IN ('RETIRED','TRANSFERRED')
 ORDER BY updated_at DESC,id DESC LIMIT 1 FOR UPDATE";
                await using var r=await unit.ExecuteReaderAsync(ct);
                if(!await r.ReadAsync(ct))
                    throw new InvalidOperationException("ZATCA_NOT_CONFIGURED: لم تتم تهيئة دورة ربط زاتكا بعد.");
                egsId=r.GetInt64(0);environment=r.GetString(1);
            }
            if(x.Enabled)
            {
                await using var count=cn.CreateCommand();
                count.Transaction=tx;
                // Enabling needs all required identity fields to be non-empty, an organization
                // identifier of exactly 15 characters, and a valid production certificate. A count
                // of 0 blocks the switch.
                count.CommandText=@"SELECT count(*) FROM ZATCA_EGS_UNITS E
 WHERE E.ID=:ID AND length(COALESCE(E.COMMON_NAME,''))>0 AND length(COALESCE(E.ORGANIZATION_IDENTIFIER,''))=15
   AND length(COALESCE(E.ORGANIZATION_NAME,''))>0 AND length(COALESCE(E.LOCATION_ADDRESS,''))>0
   AND length(COALESCE(E.INDUSTRY_BUSINESS_CATEGORY,''))>0 AND length(COALESCE(E.SERIAL_NUMBER,''))>0
   AND EXISTS(SELECT 1 FROM ZATCA_CERTIFICATES C WHERE C.EGS_UNIT_ID=E.ID AND C.IS_ACTIVE
              AND C.CERTIFICATE_KIND='PRODUCTION'
              AND C.REVOKED_AT IS NULL AND C.VALID_TO>now() AND C.PRIVATE_KEY_SECRET_ID IS NOT NULL AND C.CSID_SECRET_ID IS NOT NULL)";
                count.Parameters.Add("ID",NpgsqlDbType.Bigint).Value=egsId;
                if(Convert.ToInt32(await count.ExecuteScalarAsync(ct))==0)
                    throw new InvalidOperationException("ZATCA_NOT_READY: يلزم إصدار شهادة تشغيل صالحة لدورة "+environment+" قبل تفعيل إرسال الفواتير.");
            }
            await using var c=cn.CreateCommand();
            c.Transaction=tx;
            // SENDING_STARTED_AT is set only on the first enable and kept afterwards, including
            // through a disable. Disabling moves an ACTIVE unit to PAUSED and leaves other
            // statuses as they were.
            c.CommandText=@"UPDATE ZATCA_EGS_UNITS SET
  SENDING_STARTED_AT=CASE WHEN :E THEN COALESCE(SENDING_STARTED_AT,now()) ELSE SENDING_STARTED_AT END,
  ENABLED=:E,AUTO_SEND=:E,
  LIFECYCLE_STATUS=CASE WHEN :E THEN 'ACTIVE' WHEN LIFECYCLE_STATUS='ACTIVE' THEN 'PAUSED' ELSE LIFECYCLE_STATUS END,
  UPDATED_AT=now()
 WHERE ID=:ID
;
UPDATE ZATCA_OUTBOX O SET STATUS='CANCELLED',UPDATED_AT=now(),
  LAST_ERROR_CODE='BEFORE_ZATCA_ACTIVATION',
  LAST_ERROR_MESSAGE='Invoice was issued before ZATCA sending was activated.'
FROM FWATIR_SALE F,ZATCA_EGS_UNITS EGS
WHERE :E AND EGS.ID=:ID AND F.FS_NO=O.INVOICE_NO
  AND O.STATUS IN ('READY','RETRY_SCHEDULED')
  AND EGS.SENDING_STARTED_AT IS NOT NULL
  AND (EGS.ACTIVITY_NO=F.ACT_NO OR EGS.ACTIVITY_NO IS NULL OR EGS.ACTIVITY_NO=0)
  AND (O.CREATED_AT<EGS.SENDING_STARTED_AT OR F.FS_DATETIME IS NULL
       OR (F.FS_DATETIME AT TIME ZONE 'Asia/Riyadh')<EGS.SENDING_STARTED_AT)";
            c.Parameters.Add("E",NpgsqlDbType.Boolean).Value=x.Enabled;
            c.Parameters.Add("ID",NpgsqlDbType.Bigint).Value=egsId;
            await c.ExecuteNonQueryAsync(ct);
            // Store the state transition in the ZATCA audit trail.
            await using var audit=cn.CreateCommand();
            audit.Transaction=tx;
            // The unit id is cast to text for ENTITY_ID. NEW_VALUES records the requested state
            // and the environment read under the lock.
            audit.CommandText="INSERT INTO ZATCA_AUDIT_LOG(USER_NO,ACTION,ENTITY_TYPE,ENTITY_ID,NEW_VALUES) VALUES(:U,'SET_AUTO_SEND','EGS_UNIT',:ID::text,jsonb_build_object('enabled',:E,'environment',:ENV))";
            audit.Parameters.Add("U",NpgsqlDbType.Bigint).Value=x.UserNo;
            audit.Parameters.Add("ID",NpgsqlDbType.Bigint).Value=egsId;
            audit.Parameters.Add("E",NpgsqlDbType.Boolean).Value=x.Enabled;
            audit.Parameters.Add("ENV",NpgsqlDbType.Varchar).Value=environment;
            await audit.ExecuteNonQueryAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
        // Reads the settings back on a new connection after commit, which checks query permission
        // for the same user again.
        return await GetZatcaSendingSettingsAsync(x.UserNo,ct);
    }
}
