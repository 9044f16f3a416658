/*
 * Builds the ZATCA invoice monitor for one user. It adds two columns if they are absent, checks
 * the user, loads the sending settings, then reads up to 500 invoices, each joined with its latest
 * submission attempt. Each row gets a diagnostic code, a message and a failure classification from
 * ClassifyZatcaFailure. Rows are then filtered by the requested status in memory, after the SQL
 * LIMIT, so a filtered list can hold fewer than 500 rows. A summary of sent, pending and failed
 * counts is built from the kept rows.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<ZatcaInvoiceMonitorResponse> GetZatcaInvoiceMonitorAsync(long userNo, DateTime? from, DateTime? to, string? status, long? invoiceNo, CancellationToken ct)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        await using (var ddl = conn.CreateCommand())
        {
            // Runs on every call before the SELECT, so the query can use SENDING_STARTED_AT and
            // ZATCA_LOCAL_WARNING even where those columns did not yet exist.
            ddl.CommandText = "ALTER TABLE ZATCA_EGS_UNITS ADD COLUMN IF NOT EXISTS SENDING_STARTED_AT timestamp with time zone; ALTER TABLE FWATIR_SALE ADD COLUMN IF NOT EXISTS ZATCA_LOCAL_WARNING text";
            await ddl.ExecuteNonQueryAsync(ct);
        }
        // Runs on the same open connection before any settings or invoice data are read.
        await EnsureActiveZatcaUserAsync(conn, userNo, ct);
        var settings = await GetZatcaSendingSettingsAsync(userNo, ct);
        var rows = new List<ZatcaInvoiceMonitorRow>();

        await using var cmd = conn.CreateCommand();
        // An EGS unit matches the invoice's activity or has a NULL or 0 activity. The lateral join
        // keeps only the attempt with the highest ID. Only invoices queued in the outbox, and
        // dated in Riyadh time, at or after the unit's sending start are listed. Adding one day to
        // D2 makes the end date inclusive: a to of day D keeps rows before midnight at the start
        // of D+1.
        cmd.CommandText = @"  SELECT V.INVOICE_NO,V.SERIALSALE,COALESCE(V.INVOICE_REFERENCE,V.INVOICE_NO::text),V.FS_DATE,V.TYPE_OP,
         CASE V.TYPE_OP WHEN 1 THEN 'مبيعات نقدية' WHEN 2 THEN 'مبيعات آجلة' WHEN 3 THEN 'مرتجع مبيعات نقدي' ELSE 'مرتجع مبيعات آجل' END,
         COALESCE(V.CUST_NAME,'عميل نقدي'),V.TOTAL,COALESCE(F.CONFIRM,0),COALESCE(F.POSTED_TO_TAX,0),
         CASE WHEN V.ZATCA_STATUS IN('CLEARED','REPORTED','WARNING') THEN 1 ELSE 0 END,
         V.ZATCA_STATUS,COALESCE(V.ZATCA_UUID::text,''),
         COALESCE(V.ZATCA_ERROR_MESSAGE,V.LAST_ERROR_MESSAGE,''),COALESCE(V.OUTBOX_STATUS,''),
         A.RESPONSE_STATUS,COALESCE(A.RESULT_STATUS,''),COALESCE(A.RESPONSE_BODY,A.ERROR_MESSAGE,''),
         A.FINISHED_AT,COALESCE(A.ATTEMPT_NO,0),COALESCE(F.ZATCA_LOCAL_WARNING,'')
    FROM ZATCA_INVOICE_STATUS_V V JOIN FWATIR_SALE F ON F.FS_NO=V.INVOICE_NO
    JOIN ZATCA_EGS_UNITS E ON (E.ACTIVITY_NO=F.ACT_NO OR E.ACTIVITY_NO IS NULL OR E.ACTIVITY_NO=0)
    LEFT JOIN LATERAL (SELECT X.RESPONSE_STATUS,X.RESULT_STATUS,X.RESPONSE_BODY,X.ERROR_MESSAGE,X.FINISHED_AT,X.ATTEMPT_NO
        FROM ZATCA_SUBMISSION_ATTEMPTS X WHERE X.INVOICE_NO=V.INVOICE_NO ORDER BY X.ID DESC LIMIT 1) A ON true
   WHERE (:D1 IS NULL OR V.FS_DATE>=:D1) AND (:D2 IS NULL OR V.FS_DATE<:D2+INTERVAL '1 day')
     AND (:F IS NULL OR V.INVOICE_NO=:F)
     AND E.SENDING_STARTED_AT IS NOT NULL AND V.OUTBOX_ID IS NOT NULL
     AND (SELECT O.CREATED_AT FROM ZATCA_OUTBOX O WHERE O.ID=V.OUTBOX_ID)>=E.SENDING_STARTED_AT
     AND (F.FS_DATETIME AT TIME ZONE 'Asia/Riyadh')>=E.SENDING_STARTED_AT
   ORDER BY V.INVOICE_NO DESC LIMIT 500";
        // Time of day is dropped from the bounds. A null becomes DBNull, so the matching IS NULL
        // test disables that filter.
        cmd.Parameters.Add("D1", NpgsqlDbType.Timestamp).Value = from?.Date ?? (object)DBNull.Value;
        cmd.Parameters.Add("D2", NpgsqlDbType.Timestamp).Value = to?.Date ?? (object)DBNull.Value;
        cmd.Parameters.Add("F", NpgsqlDbType.Bigint).Value = invoiceNo ?? (object)DBNull.Value;
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var job = Convert.ToInt64(r.GetValue(0).ToString());
            var serial = r.IsDBNull(1) ? (long?)null : Convert.ToInt64(r.GetValue(1).ToString());
            // These read columns 8 to 10 by ToString and Convert, so any numeric column type
            // parses. Column 10 is the 1/0 accepted flag from the CASE.
            var attempts = Convert.ToInt32(r.GetValue(8).ToString());
            var nextAttempt = Convert.ToInt32(r.GetValue(9).ToString());
            var zatcaHttp = Convert.ToInt32(r.GetValue(10).ToString());
            var zatcaStatus = r.GetString(11);
            var zatcaBody = r.GetString(13);
            var clearedOrReported = zatcaStatus is "CLEARED" or "REPORTED";
            // Any other status, such as WARNING or CANCELLED, is in neither group and ends up
            // pending.
            var failed = zatcaStatus is "REJECTED" or "VALIDATION_FAILED" or "CREDENTIAL_EXPIRED";
            var dataWarning = r.GetString(20);
            // For example, REPORTED with a local warning gives SENT_WITH_DATA_WARNING, REJECTED
            // gives FAILED_REJECTED, and other statuses pass through unchanged.
            var code = clearedOrReported ? (string.IsNullOrWhiteSpace(dataWarning) ? "SENT" : "SENT_WITH_DATA_WARNING") : failed ? "FAILED_" + zatcaStatus : zatcaStatus;
            // An accepted invoice's message gets the local warning on a new line. Otherwise the
            // message is the latest response or error text, falling back to the status.
            var message = clearedOrReported ? "قبلت الفاتورة لدى زاتكا." + (string.IsNullOrWhiteSpace(dataWarning) ? string.Empty : "\n" + dataWarning) : string.IsNullOrWhiteSpace(zatcaBody) ? "حالة الفاتورة: " + zatcaStatus : zatcaBody;
            var semantic = ClassifyZatcaFailure(zatcaStatus, zatcaBody);
            // The invoice counts as cancelled if either the invoice status or the outbox status
            // says CANCELLED.
            var cancelled = zatcaStatus == "CANCELLED" || r.GetString(14) == "CANCELLED";
            var row = new ZatcaInvoiceMonitorRow(job, serial, r.GetString(2), r.GetDateTime(3), Convert.ToInt32(r.GetValue(4)), r.GetString(5), r.GetString(6), r.GetDecimal(7),
                attempts, nextAttempt, zatcaHttp, zatcaStatus, r.GetString(12), zatcaBody, code, message,
                failed, failed || r.GetString(14) == "FAILED", r.IsDBNull(15) ? null : r.GetInt32(15), r.GetString(16), r.GetString(17), r.IsDBNull(18) ? null : r.GetDateTime(18), r.GetInt32(19),
                semantic.Code, semantic.Reason, semantic.Action, cancelled, !clearedOrReported && !cancelled, cancelled);
            // The comparison ignores case, and an unrecognised status value keeps no rows.
            if (string.IsNullOrWhiteSpace(status) || status.Equals("all", StringComparison.OrdinalIgnoreCase) || (status.Equals("sent", StringComparison.OrdinalIgnoreCase) && clearedOrReported) || (status.Equals("failed", StringComparison.OrdinalIgnoreCase) && failed) || (status.Equals("pending", StringComparison.OrdinalIgnoreCase) && !clearedOrReported && !failed)) rows.Add(row);
        }
        // Pending is the remainder: for example, 10 rows with 6 SENT codes and 1 FAILED code give
        // 3 pending.
        var sent = rows.LongCount(x => x.DiagnosticCode.StartsWith("SENT")); var failedCount = rows.LongCount(x => x.DiagnosticCode.StartsWith("FAILED"));
        return new ZatcaInvoiceMonitorResponse(new ZatcaInvoiceMonitorSummary(settings.Enabled, settings.JobState, rows.Count, sent, rows.Count - sent - failedCount, failedCount), rows);
    }
}
