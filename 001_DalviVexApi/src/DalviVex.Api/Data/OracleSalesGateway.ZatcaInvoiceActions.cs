/*
 * Carries out administrator actions on the ZATCA submission state of a single sale invoice in
 * PostgreSQL: repairing technical fields, re-queueing, pausing and resuming. It also reads the
 * invoice's submission attempts and the invoice report settings. Each action opens its own
 * connection and first calls EnsureActiveZatcaUserAsync to reject a locked or deleted user. It
 * then runs its statements in one transaction, which is rolled back and the error rethrown on any
 * failure. Invoices already posted to tax or in CLEARED, REPORTED or WARNING are refused or left
 * unchanged. Each action reports its outcome as a ZatcaInvoiceActionResult code with a user-facing
 * Arabic message.
 */
using System.Data;
using System.Xml.Linq;
using System.Net.Http.Json;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;
namespace DalviVex.Api.Data
{
    public sealed partial class OracleSalesGateway : IOracleSalesGateway
    {
        /// <summary>
        /// Fills missing technical fields on the invoice header and its lines and clears the stored
        /// signed document so it can be rebuilt. Nothing is queued here; RetryZatcaInvoiceAsync
        /// does that afterwards.
        /// </summary>
        public async Task<ZatcaInvoiceActionResult> RepairZatcaInvoiceAsync(long invoiceNo,ZatcaInvoiceActionRequest x,CancellationToken ct)
        {
            await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
            // The user check runs on the open connection before the transaction begins, so a
            // rejected user never takes any row lock.
            await EnsureActiveZatcaUserAsync(cn,x.UserNo,ct);
            await using var tx=cn.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                // FOR UPDATE holds the header row until commit or rollback, so a concurrent retry,
                // pause or resume on the same invoice waits. Rows whose TYPE_OP is outside 1 to 4
                // are treated as missing.
                await using var q=cn.CreateCommand();q.Transaction=tx;q.CommandText="SELECT SERIALSALE,COALESCE(POSTED_TO_TAX,0),ZATCA_STATUS FROM FWATIR_SALE WHERE FS_NO=:F AND TYPE_OP IN(1,2,3,4) FOR UPDATE";q.Parameters.Add("F",NpgsqlDbType.Numeric).Value=invoiceNo;
                await using var r=await q.ExecuteReaderAsync(CommandBehavior.SingleRow,ct);var ok=await r.ReadAsync(ct);
                if(!ok||r.IsDBNull(0))throw new InvalidOperationException("ZATCA_SERIALSALE_MISSING");
                // A NULL POSTED_TO_TAX counts as not posted, and a NULL status passes the check.
                var posted=r.GetInt32(1)==1;if(posted||(r.IsDBNull(2)?null:r.GetString(2)) is "CLEARED"or"REPORTED"or"WARNING")throw new InvalidOperationException("ZATCA_ACCEPTED_INVOICE_IMMUTABLE");
                // The reader must be disposed before the command is reused, because Npgsql allows
                // one open reader per connection. Going through ToString lets a numeric SERIALSALE
                // of any database type convert to long.
                var serial=Convert.ToInt64(r.GetValue(0).ToString());await r.DisposeAsync();
                // SET expressions read the row's old values. TXT is therefore derived only from
                // the stored COST_BEFOR, and COST_BEFOR only from the stored TXT, and a line with
                // both NULL keeps both NULL. Example: COST_BEFOR 100, TEXPERCENT 15, ADAD 2, TOTAL
                // 4 gives TXT = 100*115/100*(4/2) = 230.00. ZATCA_ENVIRONMENT takes the unit
                // matching the invoice's ACT_NO ahead of a unit with no activity, then the most
                // recently updated. It becomes NULL when no unit has an active, unrevoked,
                // unexpired production certificate.
                q.Parameters.Clear();q.CommandText="""
  UPDATE FWATIR_SALE F SET DISCOUNT=COALESCE(F.DISCOUNT,0),CONFIRM=COALESCE(F.CONFIRM,1),POSTED_TO_TAX=COALESCE(F.POSTED_TO_TAX,0),
    ZATCA_ENVIRONMENT=(
    SELECT X.ENVIRONMENT FROM ZATCA_EGS_UNITS X
     WHERE COALESCE(X.LIFECYCLE_STATUS,'DRAFT') NOT IN('RETIRED','TRANSFERRED')
       AND (X.ACTIVITY_NO=F.ACT_NO OR X.ACTIVITY_NO IS NULL OR X.ACTIVITY_NO=0)
       AND EXISTS(SELECT 1 FROM ZATCA_CERTIFICATES Z WHERE Z.EGS_UNIT_ID=X.ID AND Z.CERTIFICATE_KIND='PRODUCTION' AND Z.IS_ACTIVE AND Z.REVOKED_AT IS NULL AND Z.VALID_TO>now())
     ORDER BY CASE WHEN X.ACTIVITY_NO=F.ACT_NO THEN 0 ELSE 1 END,X.UPDATED_AT DESC,X.ID DESC LIMIT 1
    ),ZATCA_XML=NULL,ZATCA_INVOICE_HASH=NULL,ZATCA_QR_BASE64=NULL,ZATCA_SIGNED_AT=NULL
  WHERE F.FS_NO=:F;
  UPDATE TAFASIL_SALE SET DISCOUNT_LINE=COALESCE(DISCOUNT_LINE,0),SERIALSALE=:S,
    TXT=COALESCE(TXT,CASE WHEN COST_BEFOR IS NOT NULL THEN ROUND(COST_BEFOR*(100+COALESCE(TEXPERCENT,0))/100*CASE WHEN COALESCE(ADAD,0)=0 THEN 1 ELSE COALESCE(TOTAL,0)/ADAD END,2) END),
    COST_BEFOR=COALESCE(COST_BEFOR,CASE WHEN TXT IS NOT NULL THEN ROUND(TXT/(CASE WHEN COALESCE(ADAD,0)=0 THEN 1 ELSE COALESCE(TOTAL,0)/ADAD END)*(100/(100+COALESCE(TEXPERCENT,0))),4) END)
  WHERE FS_NO=:F;
""";q.Parameters.Add("F",NpgsqlDbType.Numeric).Value=invoiceNo;q.Parameters.Add("S",NpgsqlDbType.Numeric).Value=serial;
                await q.ExecuteNonQueryAsync(ct);
                // Validation runs inside the same transaction after the updates. If it throws, the
                // catch rolls back, so repaired values are committed only when they pass.
                await ValidateZatcaInvoiceBeforeCommitAsync(cn,tx,invoiceNo,ct);
                await tx.CommitAsync(ct);return new ZatcaInvoiceActionResult(invoiceNo,true,"REPAIRED","اكتمل إصلاح الحقول التقنية، ويمكن الآن إعادة الفاتورة للطابور.");
            }
            catch{await tx.RollbackAsync(ct);throw;}
        }
        /// <summary>
        /// Puts an open invoice back into the send queue after validating it. It resets the outbox
        /// entry and the header status to READY and writes a RETRY audit row.
        /// </summary>
        public async Task<ZatcaInvoiceActionResult> RetryZatcaInvoiceAsync(long invoiceNo,ZatcaInvoiceActionRequest x,CancellationToken ct)
        {
            await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
            await EnsureActiveZatcaUserAsync(cn,x.UserNo,ct);
            await using var tx=cn.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                await using(var q=cn.CreateCommand())
                {
                    q.Transaction=tx;
                    // Acceptance is decided in SQL. An unknown invoice returns no row, which
                    // ExecuteScalarAsync reports as null.
                    q.CommandText="SELECT CASE WHEN COALESCE(POSTED_TO_TAX,0)=1 OR ZATCA_STATUS IN('CLEARED','REPORTED','WARNING') THEN 'ACCEPTED' ELSE 'OPEN' END FROM FWATIR_SALE WHERE FS_NO=:F AND TYPE_OP IN(1,2,3,4) FOR UPDATE";
                    q.Parameters.Add("F",NpgsqlDbType.Numeric).Value=invoiceNo;
                    var result=await q.ExecuteScalarAsync(ct);
                    if(result is null or DBNull)throw new InvalidOperationException("ZATCA_INVOICE_NOT_FOUND");
                    if(result.ToString()=="ACCEPTED")throw new InvalidOperationException("ZATCA_ACCEPTED_INVOICE_IMMUTABLE");
                }
                // Validation happens before any queue change, so an invalid invoice stays exactly
                // as it was.
                await ValidateZatcaInvoiceBeforeCommitAsync(cn,tx,invoiceNo,ct);
                await using(var q=cn.CreateCommand())
                {
                    q.Transaction=tx;
                    // Only an existing outbox row is reset; no new one is inserted. The
                    // environment is re-chosen by the same rule as the repair. The header reset
                    // cannot affect an accepted invoice, because the locked SELECT above has
                    // already rejected one.
                    q.CommandText="""
UPDATE ZATCA_OUTBOX SET STATUS='READY',NEXT_ATTEMPT_AT=now(),LOCKED_AT=NULL,LOCKED_BY=NULL,
       LAST_ERROR_CODE=NULL,LAST_ERROR_MESSAGE=NULL,UPDATED_AT=now()
 WHERE INVOICE_NO=:F
   AND EXISTS(SELECT 1 FROM FWATIR_SALE F WHERE F.FS_NO=:F AND COALESCE(F.POSTED_TO_TAX,0)=0);
UPDATE FWATIR_SALE F SET POSTED_TO_TAX=0,ZATCA_STATUS='READY',ZATCA_ERROR_CODE=NULL,ZATCA_ERROR_MESSAGE=NULL,
       ZATCA_ENVIRONMENT=(
    SELECT X.ENVIRONMENT FROM ZATCA_EGS_UNITS X
     WHERE COALESCE(X.LIFECYCLE_STATUS,'DRAFT') NOT IN('RETIRED','TRANSFERRED')
       AND (X.ACTIVITY_NO=F.ACT_NO OR X.ACTIVITY_NO IS NULL OR X.ACTIVITY_NO=0)
       AND EXISTS(SELECT 1 FROM ZATCA_CERTIFICATES Z WHERE Z.EGS_UNIT_ID=X.ID AND Z.CERTIFICATE_KIND='PRODUCTION' AND Z.IS_ACTIVE AND Z.REVOKED_AT IS NULL AND Z.VALID_TO>now())
     ORDER BY CASE WHEN X.ACTIVITY_NO=F.ACT_NO THEN 0 ELSE 1 END,X.UPDATED_AT DESC,X.ID DESC LIMIT 1
       ),ZATCA_XML=NULL,ZATCA_INVOICE_HASH=NULL,ZATCA_QR_BASE64=NULL,ZATCA_SIGNED_AT=NULL
 WHERE F.FS_NO=:F;
INSERT INTO ZATCA_AUDIT_LOG(USER_NO,ACTION,ENTITY_TYPE,ENTITY_ID,NEW_VALUES)
VALUES(:U,'RETRY','INVOICE',:F::text,jsonb_build_object('status','READY'));
""";
                    q.Parameters.Add("F",NpgsqlDbType.Numeric).Value=invoiceNo;q.Parameters.Add("U",NpgsqlDbType.Numeric).Value=x.UserNo;
                    await q.ExecuteNonQueryAsync(ct);
                }
                await tx.CommitAsync(ct);return new ZatcaInvoiceActionResult(invoiceNo,true,"QUEUED","أعيدت الفاتورة إلى طابور خدمة زاتكا داخل خادم PRITEZO.");
            }
            catch{await tx.RollbackAsync(ct);throw;}
        }
        /// <summary>
        /// Marks the outbox entry and the invoice as CANCELLED with a PAUSED_BY_USER error code.
        /// This keeps the invoice out of sending without blocking the rest of the queue.
        /// </summary>
        public async Task<ZatcaInvoiceActionResult> PauseZatcaInvoiceAsync(long invoiceNo,ZatcaInvoiceActionRequest x,CancellationToken ct)
        {
            await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
            await EnsureActiveZatcaUserAsync(cn,x.UserNo,ct);
            await using var tx=await cn.BeginTransactionAsync(ct);
            try
            {
                await using var c=cn.CreateCommand();c.Transaction=tx;
                c.CommandText="""
UPDATE ZATCA_OUTBOX SET STATUS='CANCELLED',LOCKED_AT=NULL,LOCKED_BY=NULL,UPDATED_AT=now()
 WHERE INVOICE_NO=:F AND STATUS<>'COMPLETED';
UPDATE FWATIR_SALE SET ZATCA_STATUS='CANCELLED',ZATCA_ERROR_CODE='PAUSED_BY_USER',
       ZATCA_ERROR_MESSAGE='أوقف المسؤول إرسال هذه الفاتورة مؤقتاً.'
 WHERE FS_NO=:F AND COALESCE(POSTED_TO_TAX,0)=0 AND ZATCA_STATUS NOT IN('CLEARED','REPORTED','WARNING');
INSERT INTO ZATCA_AUDIT_LOG(USER_NO,ACTION,ENTITY_TYPE,ENTITY_ID,NEW_VALUES)
VALUES(:U,'PAUSE_INVOICE','INVOICE',:F::text,jsonb_build_object('status','CANCELLED'));
""";
                c.Parameters.Add("F",NpgsqlDbType.Numeric).Value=invoiceNo;
                c.Parameters.Add("U",NpgsqlDbType.Numeric).Value=x.UserNo;
                // Npgsql returns the total rows affected across all three statements. The audit
                // insert always adds 1, so n below 2 means neither update matched, for example on
                // an accepted or unknown invoice. The rollback then also discards that audit row.
                var n=await c.ExecuteNonQueryAsync(ct);
                if(n<2)throw new InvalidOperationException("ZATCA_ACCEPTED_OR_MISSING_INVOICE_CANNOT_PAUSE");
                await tx.CommitAsync(ct);
                return new ZatcaInvoiceActionResult(invoiceNo,true,"PAUSED","تم تعليق الفاتورة ولن تعطل بقية طابور الإرسال.");
            }
            catch{await tx.RollbackAsync(ct);throw;}
        }
        /// <summary>
        /// Reverses a pause: only rows currently CANCELLED return to READY, with outbox locks and
        /// errors cleared.
        /// </summary>
        public async Task<ZatcaInvoiceActionResult> ResumeZatcaInvoiceAsync(long invoiceNo,ZatcaInvoiceActionRequest x,CancellationToken ct)
        {
            await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
            await EnsureActiveZatcaUserAsync(cn,x.UserNo,ct);
            await using var tx=await cn.BeginTransactionAsync(ct);
            try
            {
                await using var c=cn.CreateCommand();c.Transaction=tx;
                c.CommandText="""
UPDATE ZATCA_OUTBOX SET STATUS='READY',NEXT_ATTEMPT_AT=now(),LOCKED_AT=NULL,LOCKED_BY=NULL,
       LAST_ERROR_CODE=NULL,LAST_ERROR_MESSAGE=NULL,UPDATED_AT=now()
 WHERE INVOICE_NO=:F AND STATUS='CANCELLED';
UPDATE FWATIR_SALE SET ZATCA_STATUS='READY',ZATCA_ERROR_CODE=NULL,ZATCA_ERROR_MESSAGE=NULL
 WHERE FS_NO=:F AND ZATCA_STATUS='CANCELLED' AND COALESCE(POSTED_TO_TAX,0)=0;
INSERT INTO ZATCA_AUDIT_LOG(USER_NO,ACTION,ENTITY_TYPE,ENTITY_ID,NEW_VALUES)
VALUES(:U,'RESUME_INVOICE','INVOICE',:F::text,jsonb_build_object('status','READY'));
""";
                c.Parameters.Add("F",NpgsqlDbType.Numeric).Value=invoiceNo;
                c.Parameters.Add("U",NpgsqlDbType.Numeric).Value=x.UserNo;
                // The same counting applies here: the audit insert contributes 1, so a total below
                // 2 means nothing was in the CANCELLED state.
                var n=await c.ExecuteNonQueryAsync(ct);
                if(n<2)throw new InvalidOperationException("ZATCA_INVOICE_NOT_PAUSED");
                await tx.CommitAsync(ct);
                return new ZatcaInvoiceActionResult(invoiceNo,true,"RESUMED","استؤنف إرسال الفاتورة وأعيدت إلى الطابور.");
            }
            catch{await tx.RollbackAsync(ct);throw;}
        }
        /// <summary>
        /// Lists the invoice's submission attempts, newest first by ID and capped at 100 rows. No
        /// transaction is used.
        /// </summary>
        public async Task<IReadOnlyList<ZatcaInvoiceAttemptRow>> GetZatcaInvoiceAttemptsAsync(long invoiceNo,long userNo,CancellationToken ct)
        {
            await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
            await EnsureActiveZatcaUserAsync(cn,userNo,ct);
            var rows=new List<ZatcaInvoiceAttemptRow>();
            await using var c=cn.CreateCommand();
            // Text columns are coalesced to empty strings, while the timestamps and
            // RESPONSE_STATUS stay nullable and are mapped to null.
            c.CommandText="SELECT ID,ATTEMPT_NO,STARTED_AT,FINISHED_AT,COALESCE(RESULT_STATUS,''),RESPONSE_STATUS,COALESCE(ERROR_CODE,''),COALESCE(ERROR_MESSAGE,''),COALESCE(RESPONSE_BODY,'') FROM ZATCA_SUBMISSION_ATTEMPTS WHERE INVOICE_NO=:F ORDER BY ID DESC LIMIT 100";
            c.Parameters.Add("F",NpgsqlDbType.Numeric).Value=invoiceNo;
            await using var r=await c.ExecuteReaderAsync(ct);
            while(await r.ReadAsync(ct))
                rows.Add(new ZatcaInvoiceAttemptRow(Convert.ToInt64(r.GetValue(0).ToString()),r.GetInt32(1),r.IsDBNull(2)?null:r.GetDateTime(2),r.IsDBNull(3)?null:r.GetDateTime(3),r.GetString(4),r.IsDBNull(5)?null:r.GetInt32(5),r.GetString(6),r.GetString(7),r.GetString(8)));
            return rows;
        }
        /// <summary>
        /// Maps a status and error message to a category code, an Arabic reason and a suggested
        /// action.
        /// </summary>
        private static (string Code,string Reason,string Action) ClassifyZatcaFailure(string status,string message)
        {
            // Concatenating a null status or message yields an empty part, so the upper-cased
            // search text is never null.
            var raw=(status+" "+message).ToUpperInvariant();
            if(status is "CLEARED"or"REPORTED"or"WARNING")return("NONE","مقبولة","لا يلزم إجراء.");
            if(status=="CANCELLED")return("PAUSED","معلّقة إدارياً","اضغط استئناف عندما تصبح جاهزاً للإرسال.");
            // Checks run in a fixed order and the first match wins. A message containing both
            // CERTIFICATE and HTTP is classed as CERTIFICATE, and "BR-S-08" with status REJECTED
            // is classed as TAX.
            if(raw.Contains("CERTIFICATE")||raw.Contains("CSID")||raw.Contains("CREDENTIAL"))return("CERTIFICATE","الشهادة أو بيانات الربط","راجع صلاحية شهادة التشغيل وإعدادات البيئة ثم أعد المحاولة.");
            if(raw.Contains("TIMEOUT")||raw.Contains("HTTP")||raw.Contains("NETWORK")||raw.Contains("CONNECTION"))return("CONNECTION","اتصال مؤقت","تحقق من الإنترنت؛ سيعيد النظام المحاولة أو يمكنك إعادة المحاولة يدوياً.");
            if(raw.Contains("TAX")||raw.Contains("VAT")||raw.Contains("BR-S-")||raw.Contains("BR-Z-"))return("TAX","الضريبة أو المجاميع","راجع تصنيف ضريبة الأصناف والمبالغ ثم استخدم الإصلاح الآمن.");
            if(raw.Contains("CUSTOMER")||raw.Contains("BUYER")||raw.Contains("ADDRESS")||raw.Contains("POSTAL"))return("CUSTOMER_DATA","بيانات العميل","أكمل بيانات العميل المشار إليها؛ يمكن الإرسال مع التحذير إذا سمحت زاتكا بذلك.");
            if(raw.Contains("SIGN")||raw.Contains("QR")||raw.Contains("XML")||raw.Contains("UBL")||raw.Contains("UUID"))return("DOCUMENT","XML أو التوقيع أو QR","استخدم الإصلاح الآمن لإعادة توليد المستند ثم أعد المحاولة.");
            // Waiting statuses are reached only when no keyword matched. An unmatched status falls
            // through to PLATFORM.
            if(status is "READY"or"PENDING"or"SIGNED"or"RETRY_SCHEDULED")return("PENDING","بانتظار المعالجة","لا يلزم إجراء إلا إذا استمر الانتظار مدة طويلة.");
            return("PLATFORM","رفض من منصة زاتكا","راجع الرد الكامل، صحح البيانات المشار إليها ثم أعد المحاولة.");
        }
        /// <summary>
        /// Throws ACTIVE_USER_NOT_FOUND unless a user row exists with the number whose lock and
        /// delete flags are 0 or NULL.
        /// </summary>
        private static async Task EnsureActiveZatcaUserAsync(NpgsqlConnection cn,long userNo,CancellationToken ct)
        {
            await using var c=cn.CreateCommand();
            c.CommandText="SELECT COUNT(*) FROM USERS WHERE US_NO=:U AND COALESCE(US_LOCK,0)=0 AND COALESCE(US_DELETE,0)=0";
            c.Parameters.Add("U",NpgsqlDbType.Numeric).Value=userNo;
            var n=await c.ExecuteScalarAsync(ct);
            if(Convert.ToInt32(n)==0)throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
        }
        /// <summary>
        /// Reads the printing and sale-screen preferences from TYPE_REPORT and converts the numeric
        /// flags to booleans.
        /// </summary>
        public async Task<InvoiceReportSettings> GetInvoiceReportSettingsAsync(CancellationToken ct)
        {
            await using var cn=new NpgsqlConnection(_connectionString);
            await cn.OpenAsync(ct);
            // Runs before the SELECT, which reads SHOW_SAVE_MESSAGE, AUTO_NEW_INVOICE,
            // SHOW_SALE_MODE and BUSINESS_ACTIVITY.
            await EnsureInvoiceReportPreferenceColumnsAsync(cn,ct);
            await using var c=cn.CreateCommand();
            // LIMIT 1 without ORDER BY returns whichever row PostgreSQL produces first when the
            // table has several.
            c.CommandText="SELECT COALESCE(TNAME,''),COALESCE(CNT,1),COALESCE(ASKME,0),COALESCE(PAY_MENU,0),MAXSALE,COALESCE(SHOW_SAVE_MESSAGE,1),COALESCE(AUTO_NEW_INVOICE,0),COALESCE(SHOW_SALE_MODE,1),COALESCE(BUSINESS_ACTIVITY,'retail') FROM TYPE_REPORT LIMIT 1";
            await using var r=await c.ExecuteReaderAsync(CommandBehavior.SingleRow,ct);
            var has=await r.ReadAsync(ct);
            // With no row, the defaults returned match the COALESCE defaults in the query.
            if(!has)return new InvoiceReportSettings("",1,false,false,null,true,false,true,"retail");
            var printer=r.GetValue(0).ToString()??"";
            var copies=Convert.ToInt32(r.GetValue(1).ToString());
            // Only the value 1 maps to true; a stored 2, for instance, yields false.
            var askMe=Convert.ToInt32(r.GetValue(2).ToString())==1;
            var payMenu=Convert.ToInt32(r.GetValue(3).ToString())==1;
            // MAXSALE is not coalesced, so a NULL stays null rather than becoming zero.
            decimal? max=r.IsDBNull(4)?null:Convert.ToDecimal(r.GetValue(4).ToString());
            var showSave=Convert.ToInt32(r.GetValue(5).ToString())==1;
            var autoNew=Convert.ToInt32(r.GetValue(6).ToString())==1;
            var showSaleMode=Convert.ToInt32(r.GetValue(7).ToString())==1;
            var businessActivity=r.GetString(8);
            return new InvoiceReportSettings(printer,copies,askMe,payMenu,max,showSave,autoNew,showSaleMode,businessActivity);
        }
    }
}
