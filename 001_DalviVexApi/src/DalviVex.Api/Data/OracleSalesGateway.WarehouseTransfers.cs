/*
 * Reads warehouse transfer documents (FWATIR_SALE rows with TYPE_OP=9, plus their TAFASIL_SALE
 * lines) from PostgreSQL, and queues WhatsApp notifications about them. The search and
 * single-document reads each open their own connection. Both call RequireFormPermissionAsync for
 * "conversion"/"query" and then narrow results to the caller's warehouse unless the inquiry scope
 * allows all warehouses. The queueing method reads the header, collects users of both warehouses
 * and an optional management number, and writes outbox rows in one transaction.
 * EnsureLegacyWhatsAppSettingsAsync works inside a connection and transaction the caller supplies;
 * it verifies the legacy settings table and adds the gateway columns and rule table the management
 * insert reads.
 */
using System.Data;
using Npgsql;
using System.Globalization;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Returns at most 200 transfer headers, newest FS_DATE first and then highest FS_NO, each with
    /// its line count and the first item name by D.M order; every filter argument left null
    /// switches that filter off.
    /// </summary>
    public async Task<IReadOnlyList<WarehouseTransferSearchRow>> SearchWarehouseTransfersAsync(
        long userNo, string? query, DateTime? from, DateTime? to, long? fromWarehouseNo, long? toWarehouseNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // The permission check runs before the scope lookup and before any transfer data is read.
        await RequireFormPermissionAsync(cn, userNo, "conversion", "query", ct);
        var scope = await TransferInquiryScopeAsync(cn, userNo, ct);
        // A null query becomes an empty string here, and a blank query is later sent as NULL so
        // the text filter is skipped entirely.
        var q = (query ?? "").Trim();
        await using var cmd = cn.CreateCommand();
        // Rows with F_DELETE equal to 1 or NULL are kept. TW_NO falls back to FS_NO, a missing
        // date shows as today, and a missing warehouse name falls back to its number as text. Both
        // date bounds are inclusive by whole day. The text matches substrings of FS_NO, TW_NO,
        // notes or either warehouse name (names and notes case-insensitively), or any line's item
        // number, barcode or item name.
        cmd.CommandText = @"SELECT F.FS_NO,COALESCE(F.TW_NO,F.FS_NO),COALESCE(F.FS_DATE,TRUNC(LOCALTIMESTAMP)),COALESCE(F.F_POX,0),COALESCE(PF.P_NAME,TO_CHAR(F.F_POX)),COALESCE(F.T_POX,0),COALESCE(PT.P_NAME,TO_CHAR(F.T_POX)),F.NOTES,
  (SELECT COUNT(*) FROM TAFASIL_SALE D WHERE D.FS_NO=F.FS_NO),
  COALESCE((SELECT (ARRAY_AGG(COALESCE(D.IT_NAME,I.IT_NAME) ORDER BY D.M))[1] FROM TAFASIL_SALE D LEFT JOIN ITEMS I ON I.IT_NO=D.IT_NO WHERE D.FS_NO=F.FS_NO),'')
FROM FWATIR_SALE F LEFT JOIN POX PF ON PF.P_NO=F.F_POX LEFT JOIN POX PT ON PT.P_NO=F.T_POX
WHERE F.TYPE_OP=9 AND COALESCE(F.F_DELETE,1)=1
  AND (:ALL=1 OR F.F_POX=:UW OR F.T_POX=:UW)
  AND (:D1 IS NULL OR TRUNC(F.FS_DATE)>=TRUNC(:D1)) AND (:D2 IS NULL OR TRUNC(F.FS_DATE)<=TRUNC(:D2))
  AND (:FP IS NULL OR F.F_POX=:FP) AND (:TP IS NULL OR F.T_POX=:TP)
  AND (:Q IS NULL OR TO_CHAR(F.FS_NO) LIKE '%'||:Q||'%' OR TO_CHAR(F.TW_NO) LIKE '%'||:Q||'%' OR UPPER(COALESCE(F.NOTES,' ')) LIKE '%'||UPPER(:Q)||'%'
    OR UPPER(COALESCE(PF.P_NAME,' ')) LIKE '%'||UPPER(:Q)||'%' OR UPPER(COALESCE(PT.P_NAME,' ')) LIKE '%'||UPPER(:Q)||'%'
    OR EXISTS(SELECT 1 FROM TAFASIL_SALE D LEFT JOIN ITEMS I ON I.IT_NO=D.IT_NO WHERE D.FS_NO=F.FS_NO AND (TO_CHAR(D.IT_NO) LIKE '%'||:Q||'%' OR UPPER(COALESCE(D.BARCODE,' ')) LIKE '%'||UPPER(:Q)||'%' OR UPPER(COALESCE(D.IT_NAME,I.IT_NAME)) LIKE '%'||UPPER(:Q)||'%')))
ORDER BY F.FS_DATE DESC,F.FS_NO DESC LIMIT 200";
        // ALL=1 removes the warehouse restriction; with 0, the scope's WarehouseNo must be either
        // the source (F_POX) or the destination (T_POX).
        cmd.Parameters.Add("ALL", NpgsqlTypes.NpgsqlDbType.Integer).Value = scope.AllWarehouses ? 1 : 0;
        cmd.Parameters.Add("UW", NpgsqlTypes.NpgsqlDbType.Bigint).Value = scope.WarehouseNo;
        // Time of day is dropped here and TRUNC is applied in SQL as well, so a "to" value of
        // 17:30 still matches every transfer made on that day.
        cmd.Parameters.Add("D1", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = from is null ? DBNull.Value : from.Value.Date;
        cmd.Parameters.Add("D2", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = to is null ? DBNull.Value : to.Value.Date;
        cmd.Parameters.Add("FP", NpgsqlTypes.NpgsqlDbType.Bigint).Value = fromWarehouseNo is null ? DBNull.Value : fromWarehouseNo.Value;
        cmd.Parameters.Add("TP", NpgsqlTypes.NpgsqlDbType.Bigint).Value = toWarehouseNo is null ? DBNull.Value : toWarehouseNo.Value;
        var fs = cmd.Parameters.Add("Q", NpgsqlTypes.NpgsqlDbType.Varchar, 4000); fs.Value = string.IsNullOrWhiteSpace(q) ? DBNull.Value : q;
        var rows = new List<WarehouseTransferSearchRow>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Each value is turned into a string before conversion, so numeric columns parse whether
        // the driver returns them as integers or decimals; the columns map in SELECT order, and
        // only the notes column (7) may come back null.
        while (await r.ReadAsync(ct))
            rows.Add(new WarehouseTransferSearchRow(Convert.ToInt64(r.GetValue(0).ToString()), Convert.ToInt64(r.GetValue(1).ToString()),
                Convert.ToDateTime(r.GetValue(2)), Convert.ToInt64(r.GetValue(3).ToString()), r.GetValue(4).ToString()!,
                Convert.ToInt64(r.GetValue(5).ToString()), r.GetValue(6).ToString()!, r.IsDBNull(7) ? null : r.GetValue(7).ToString(),
                Convert.ToInt32(r.GetValue(8).ToString()), r.GetValue(9).ToString()!));
        return rows;
    }

    /// <summary>
    /// Loads one transfer header and its lines. A document that is missing, is not TYPE_OP 9, is
    /// deleted, or lies outside the caller's warehouse scope throws WAREHOUSE_TRANSFER_NOT_FOUND,
    /// so an out-of-scope document looks the same as a missing one.
    /// </summary>
    public async Task<WarehouseTransferDocument> GetWarehouseTransferAsync(long userNo, long documentNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "conversion", "query", ct);
        var scope = await TransferInquiryScopeAsync(cn, userNo, ct);
        long transferNo, fp, tp;
        DateTime date;
        string? fpn, tpn, notes;
        // The header reader sits in its own block so it is disposed before the lines command runs,
        // because an Npgsql connection allows only one open reader at a time.
        await using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = "SELECT F.TW_NO,F.FS_DATE,F.F_POX,COALESCE(PF.P_NAME,TO_CHAR(F.F_POX)),F.T_POX,COALESCE(PT.P_NAME,TO_CHAR(F.T_POX)),F.NOTES FROM FWATIR_SALE F LEFT JOIN POX PF ON PF.P_NO=F.F_POX LEFT JOIN POX PT ON PT.P_NO=F.T_POX WHERE F.FS_NO=:F AND F.TYPE_OP=9 AND COALESCE(F.F_DELETE,1)=1 AND (:ALL=1 OR F.F_POX=:UW OR F.T_POX=:UW)";
            cmd.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Bigint).Value = documentNo;
            cmd.Parameters.Add("ALL", NpgsqlTypes.NpgsqlDbType.Integer).Value = scope.AllWarehouses ? 1 : 0;
            cmd.Parameters.Add("UW", NpgsqlTypes.NpgsqlDbType.Bigint).Value = scope.WarehouseNo;
            await using var r = await cmd.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
            if (!await r.ReadAsync(ct)) throw new InvalidOperationException("WAREHOUSE_TRANSFER_NOT_FOUND");
            // When TW_NO is NULL, the display transfer number falls back to the requested document
            // number.
            transferNo = r.IsDBNull(0) ? documentNo : Convert.ToInt64(r.GetValue(0).ToString()); date = Convert.ToDateTime(r.GetValue(1));
            fp = Convert.ToInt64(r.GetValue(2).ToString()); fpn = r.GetValue(3).ToString();
            tp = Convert.ToInt64(r.GetValue(4).ToString()); tpn = r.GetValue(5).ToString();
            notes = r.IsDBNull(6) ? null : r.GetValue(6).ToString();
        }
        var lines = new List<WarehouseTransferDocumentLine>();
        await using (var cmd = cn.CreateCommand())
        {
            // Each line's unit name comes from the BAR_ITEMS row whose barcode matches
            // case-insensitively, then from ALWAHDA where AL_NO as text equals UNITS. Without a
            // match, B.TOTAL defaults to 1 and the unit name to an empty string. Lines are not
            // scope-filtered here; the header query above already threw for out-of-scope
            // documents.
            cmd.CommandText = @"SELECT D.IT_NO,COALESCE(D.BARCODE,''),COALESCE(D.IT_NAME,I.IT_NAME),COALESCE(U.AL_NAME,''),COALESCE(B.TOTAL,1),COALESCE(D.ADAD,0),COALESCE(D.TOTAL,0)
FROM TAFASIL_SALE D LEFT JOIN ITEMS I ON I.IT_NO=D.IT_NO LEFT JOIN BAR_ITEMS B ON B.IT_NO=D.IT_NO AND UPPER(B.BAR_NO)=UPPER(D.BARCODE) LEFT JOIN ALWAHDA U ON TO_CHAR(U.AL_NO)=B.UNITS
WHERE D.FS_NO=:F ORDER BY D.M,D.IT_NO";
            cmd.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Bigint).Value = documentNo;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                lines.Add(new WarehouseTransferDocumentLine(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!, r.GetValue(2).ToString()!, r.GetValue(3).ToString()!,
                    Convert.ToDecimal(r.GetValue(4).ToString()), Convert.ToDecimal(r.GetValue(5).ToString()), Convert.ToDecimal(r.GetValue(6).ToString())));
        }
        return new WarehouseTransferDocument(documentNo, transferNo, date, fp, fpn!, tp, tpn!, notes, lines);
    }

    /// <summary>
    /// Returns how many outbox rows were actually inserted. Non-positive ids, a blank path or a
    /// file that does not exist on disk return 0 without opening a connection.
    /// </summary>
    public async Task<int> QueueWarehouseTransferWhatsAppAsync(long userNo, long documentNo, string mediaPath, CancellationToken ct)
    {
        if (userNo <= 0 || documentNo <= 0 || string.IsNullOrWhiteSpace(mediaPath) || !File.Exists(mediaPath)) return 0;
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // Every insert shares one ReadCommitted transaction, so the call queues either all of its
        // rows or none of them.
        await using var tx = cn.BeginTransaction(IsolationLevel.ReadCommitted);
        try
        {
            long transferNo, fromWarehouseNo, toWarehouseNo;
            DateTime transferDate;
            decimal amount;
            string fromWarehouseName, toWarehouseName;
            await using (var header = cn.CreateCommand())
            {
                header.Transaction = tx;
                // The amount is AMOUNT plus NETTAX with NULLs counted as 0; the transfer number
                // falls back to FS_NO as in the search.
                header.CommandText = @"SELECT COALESCE(F.TW_NO,F.FS_NO),F.FS_DATE,COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0),
       COALESCE(F.F_POX,0),COALESCE(F.T_POX,0),
       COALESCE(PF.P_NAME,TO_CHAR(F.F_POX)),COALESCE(PT.P_NAME,TO_CHAR(F.T_POX))
  FROM FWATIR_SALE F
  LEFT JOIN POX PF ON PF.P_NO=F.F_POX
  LEFT JOIN POX PT ON PT.P_NO=F.T_POX
 WHERE F.FS_NO=:F AND F.TYPE_OP=9 AND COALESCE(F.F_DELETE,1)=1";
                header.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Bigint).Value = documentNo;
                await using var reader = await header.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
                if (!await reader.ReadAsync(ct)) throw new InvalidOperationException("WAREHOUSE_TRANSFER_NOT_FOUND");
                transferNo = Convert.ToInt64(reader.GetValue(0).ToString());
                transferDate = reader.GetDateTime(1);
                amount = Convert.ToDecimal(reader.GetValue(2).ToString());
                fromWarehouseNo = Convert.ToInt64(reader.GetValue(3).ToString());
                toWarehouseNo = Convert.ToInt64(reader.GetValue(4).ToString());
                fromWarehouseName = reader.GetValue(5).ToString()!;
                toWarehouseName = reader.GetValue(6).ToString()!;
            }

            var recipients = new List<(string Phone, string Name, long WarehouseNo)>();
            await using (var users = cn.CreateCommand())
            {
                users.Transaction = tx;
                // Recipients are users of either warehouse who have a phone and are neither
                // deleted nor locked. Destination-warehouse users sort first, then all users by
                // US_NO. The name falls back from US_NAME to U_NAME to an empty string.
                users.CommandText = @"SELECT TO_CHAR(PHONE),COALESCE(US_NAME,COALESCE(U_NAME,'')),F_POX
  FROM USERS
 WHERE F_POX IN(:FP,:TP)
   AND PHONE IS NOT NULL
   AND COALESCE(US_DELETE,0)=0
   AND COALESCE(US_LOCK,0)=0
 ORDER BY CASE WHEN F_POX=:TP THEN 0 ELSE 1 END,US_NO";
                users.Parameters.Add("FP", NpgsqlTypes.NpgsqlDbType.Bigint).Value = fromWarehouseNo;
                users.Parameters.Add("TP", NpgsqlTypes.NpgsqlDbType.Bigint).Value = toWarehouseNo;
                await using var rs = await users.ExecuteReaderAsync(ct);
                while (await rs.ReadAsync(ct))
                    recipients.Add((rs.GetValue(0).ToString()!, rs.GetValue(1).ToString()!, Convert.ToInt64(rs.GetValue(2).ToString())));
            }

            var queued = 0;
            // Deduplication uses the normalized phone. A number held by users of both warehouses
            // gets one message, and because of the ordering above it carries the
            // receiving-warehouse label.
            var sentPhones = new HashSet<string>(StringComparer.Ordinal);
            foreach (var recipient in recipients)
            {
                var phone = WhatsAppPhoneNumberFormatter.NormalizeRecipient(recipient.Phone, null);
                // Numbers the formatter cannot normalize come back blank and are skipped.
                if (string.IsNullOrWhiteSpace(phone) || !sentPhones.Add(phone)) continue;
                // When source and destination are the same warehouse, every recipient matches
                // toWarehouseNo and gets the receiving label.
                var side = recipient.WarehouseNo == toWarehouseNo ? "المخزن المستلم" : "المخزن المحوّل منه";
                var dateText = transferDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
                // N2 formats the amount with the current culture. The English half repeats the
                // number, warehouses and date but leaves out the side and amount.
                var caption = $"عزيزنا، {recipient.Name}\r\nتم إصدار تحويل مخزني رقم: {transferNo}\r\nمن: {fromWarehouseName}\r\nإلى: {toWarehouseName}\r\nالتاريخ: {dateText}\r\nصفتكم في التحويل: {side}\r\nالقيمة: {amount:N2} ريال.\r\nDear {recipient.Name}\r\nWarehouse transfer No.: {transferNo}\r\nFrom: {fromWarehouseName}\r\nTo: {toWarehouseName}\r\nDate: {dateText}.";
                await using var insert = cn.CreateCommand();
                insert.Transaction = tx;
                // CFG_ID is fixed at 1. ON CONFLICT(IDEMPOTENCY_KEY) needs a unique constraint on
                // that column. A skipped row makes ExecuteNonQueryAsync return 0, so repeating the
                // call for the same document adds nothing for phones already queued.
                insert.CommandText = @"INSERT INTO WA_OUTBOX(CFG_ID,PHONE_E164,MSG_TYPE,TEXT_BODY,MEDIA_URL,MEDIA_CAPTION,MEDIA_IS_LOCAL,STATUS,CREATED_AT,IDEMPOTENCY_KEY,RECIPIENT_ROLE,SOURCE_TYPE,SOURCE_ID) VALUES(1,:PHONE,'media',NULL,:MEDIA,:CAPTION,1,'NEW',CURRENT_TIMESTAMP,:KEY,'WAREHOUSE_USER','WAREHOUSE_TRANSFER',:SOURCE) ON CONFLICT(IDEMPOTENCY_KEY) DO NOTHING";
                insert.Parameters.Add("PHONE", NpgsqlTypes.NpgsqlDbType.Varchar).Value = phone;
                insert.Parameters.Add("MEDIA", NpgsqlTypes.NpgsqlDbType.Varchar).Value = mediaPath;
                insert.Parameters.Add("CAPTION", NpgsqlTypes.NpgsqlDbType.Varchar).Value = caption;
                // For document 500, each phone gets the key WAREHOUSE_TRANSFER:500:<normalized
                // phone>.
                insert.Parameters.Add("KEY", NpgsqlTypes.NpgsqlDbType.Varchar).Value = $"WAREHOUSE_TRANSFER:{documentNo}:{phone}";
                insert.Parameters.Add("SOURCE", NpgsqlTypes.NpgsqlDbType.Bigint).Value = documentNo;
                queued += await insert.ExecuteNonQueryAsync(ct);
            }

            await using (var adminInsert = cn.CreateCommand())
            {
                adminInsert.Transaction = tx;
                // Inserts at most one management row, for the highest CFG_ID among active configs
                // that have NOTIFY_MANAGEMENT=1, a non-blank MANAGEMENT_MSISDN and a
                // WAREHOUSE_TRANSFER rule set to TEXT or PDF. TEXT sends the caption as the body.
                // PDF sends the file with the caption. If no config qualifies, nothing is inserted
                // and the count is unchanged. The number is inserted as stored, without
                // normalization.
                adminInsert.CommandText = @"INSERT INTO WA_OUTBOX(CFG_ID,PHONE_E164,MSG_TYPE,TEXT_BODY,MEDIA_URL,MEDIA_CAPTION,MEDIA_IS_LOCAL,STATUS,CREATED_AT,IDEMPOTENCY_KEY,RECIPIENT_ROLE,SOURCE_TYPE,SOURCE_ID)
SELECT G.CFG_ID,G.MANAGEMENT_MSISDN,
       CASE R.DELIVERY_MODE WHEN 'PDF' THEN 'media' ELSE 'text' END,
       CASE R.DELIVERY_MODE WHEN 'TEXT' THEN :CAPTION ELSE NULL END,
       CASE R.DELIVERY_MODE WHEN 'PDF' THEN :MEDIA ELSE NULL END,
       CASE R.DELIVERY_MODE WHEN 'PDF' THEN :CAPTION ELSE NULL END,
       1,'NEW',CURRENT_TIMESTAMP,:KEY,'MANAGEMENT','WAREHOUSE_TRANSFER',:SOURCE
  FROM WA_GATEWAY_CFG G JOIN WA_NOTIFICATION_RULE R
    ON R.CFG_ID=G.CFG_ID AND R.EVENT_TYPE='WAREHOUSE_TRANSFER'
 WHERE COALESCE(G.IS_ACTIVE,1)=1 AND COALESCE(G.NOTIFY_MANAGEMENT,0)=1
   AND R.DELIVERY_MODE IN('TEXT','PDF')
   AND NULLIF(TRIM(G.MANAGEMENT_MSISDN),'') IS NOT NULL
 ORDER BY G.CFG_ID DESC LIMIT 1
ON CONFLICT(IDEMPOTENCY_KEY) DO NOTHING";
                // The management caption uses its own wording and a yyyy/MM/dd date, separate from
                // the per-user caption.
                var caption = $"تحويل مخزني رقم {transferNo} من {fromWarehouseName} إلى {toWarehouseName} بتاريخ {transferDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}، القيمة {amount:N2} ر.س. مرفق المستند حسب إعداد الإدارة.";
                adminInsert.Parameters.Add("CAPTION", NpgsqlTypes.NpgsqlDbType.Text).Value = caption;
                adminInsert.Parameters.Add("MEDIA", NpgsqlTypes.NpgsqlDbType.Varchar).Value = mediaPath;
                // The key holds only the document number, so each document can queue at most one
                // management message across all calls.
                adminInsert.Parameters.Add("KEY", NpgsqlTypes.NpgsqlDbType.Varchar).Value = $"WAREHOUSE_TRANSFER:{documentNo}:MANAGEMENT";
                adminInsert.Parameters.Add("SOURCE", NpgsqlTypes.NpgsqlDbType.Bigint).Value = documentNo;
                queued += await adminInsert.ExecuteNonQueryAsync(ct);
            }
            await tx.CommitAsync(ct);
            return queued;
        }
        catch
        {
            // The rollback discards any rows already inserted in this call before the original
            // exception is rethrown.
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// First verifies that the table named by WhatsAppSettingsTable has COMPANY_CODE,
    /// SENDER_MSISDN, USERNAME and PASSWORD_HASH in a schema on the search path. Table and column
    /// names match case-insensitively, and the count must be exactly 4 or it throws. It then runs
    /// idempotent DDL under the caller's transaction, which PostgreSQL rolls back along with that
    /// transaction.
    /// </summary>
    internal static async Task EnsureLegacyWhatsAppSettingsAsync(
        NpgsqlConnection connection, NpgsqlTransaction transaction, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS
 WHERE TABLE_SCHEMA = ANY(CURRENT_SCHEMAS(FALSE))
   AND UPPER(TABLE_NAME) = UPPER(:TABLE_NAME)
   AND UPPER(COLUMN_NAME) IN ('COMPANY_CODE','SENDER_MSISDN','USERNAME','PASSWORD_HASH')";
        command.Parameters.Add("TABLE_NAME", NpgsqlTypes.NpgsqlDbType.Varchar).Value = WhatsAppSettingsTable;
        var existingColumns = Convert.ToInt32(await command.ExecuteScalarAsync(ct));
        if (existingColumns != 4)
            throw new InvalidOperationException(
                $"جدول {WhatsAppSettingsTable} غير موجود أو لا يحتوي الحقول COMPANY_CODE وSENDER_MSISDN وUSERNAME وPASSWORD_HASH.");

        await using var migration = connection.CreateCommand();
        migration.Transaction = transaction;
        // Added columns get defaults: NOTIFY_MANAGEMENT starts at 0, so management messages stay
        // off until enabled. New rules default to DELIVERY_MODE 'OFF', which the management insert
        // above ignores because it only accepts TEXT or PDF.
        migration.CommandText = @"ALTER TABLE WA_GATEWAY_CFG ADD COLUMN IF NOT EXISTS MANAGEMENT_MSISDN VARCHAR(32);
ALTER TABLE WA_GATEWAY_CFG ADD COLUMN IF NOT EXISTS DEFAULT_RECIPIENT_MSISDN VARCHAR(32);
ALTER TABLE WA_GATEWAY_CFG ADD COLUMN IF NOT EXISTS NOTIFY_MANAGEMENT SMALLINT DEFAULT 0;
ALTER TABLE WA_GATEWAY_CFG ADD COLUMN IF NOT EXISTS NOTIFY_ACTOR SMALLINT DEFAULT 1;
CREATE TABLE IF NOT EXISTS WA_NOTIFICATION_RULE(
  CFG_ID NUMERIC NOT NULL,EVENT_TYPE VARCHAR(40) NOT NULL,
  DELIVERY_MODE VARCHAR(10) NOT NULL DEFAULT 'OFF',
  UPDATED_AT TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY(CFG_ID,EVENT_TYPE));";
        await migration.ExecuteNonQueryAsync(ct);
    }
}
