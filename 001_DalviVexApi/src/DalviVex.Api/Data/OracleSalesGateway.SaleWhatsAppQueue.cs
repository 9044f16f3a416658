/*
 * Queues a sale's invoice file as a WhatsApp media message in the WA_OUTBOX table. It checks the
 * file, reads the sale's recipient phone, customer name, invoice label and total, normalizes the
 * phone, then inserts an outbox row. Manual requests also pass a permission check and add a row on
 * every call, while automatic requests are deduplicated per sale and phone. The result is 0 when
 * no usable phone exists, otherwise the affected row count.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<int> QueueSaleWhatsAppAsync(long userNo, long saleNo, string mediaPath, CancellationToken ct, bool automatic, string? captionOverride)
    {
        // A missing, blank or zero-byte file is rejected before any database work.
        if (string.IsNullOrWhiteSpace(mediaPath) || !File.Exists(mediaPath) || new FileInfo(mediaPath).Length == 0) throw new InvalidOperationException("SALE_PDF_NOT_FOUND");
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // Automatic sends skip the explicit permission check; the query below still filters by
        // user.
        if (!automatic) await RequireSaleWhatsAppQueryPermissionAsync(cn, userNo, ct);
        string? phoneRaw;
        string customer;
        string invoice;
        decimal amount;
        await using (var meta = cn.CreateCommand())
        {
            // The phone is the invoice's trimmed MOBILNO, else the linked TYPE_ACCOUNT row's
            // JAWAL, then PHONE. The total is AMOUNT plus NETTAX with nulls as 0. Only the sale's
            // own user, or a user with MANAGER or STATE_JARD set, gets a row.
            meta.CommandText = """
SELECT COALESCE(NULLIF(TRIM(F.MOBILNO),''),(SELECT COALESCE(NULLIF(TRIM(T.JAWAL),''),NULLIF(TRIM(T.PHONE),'')) FROM TYPE_ACCOUNT T WHERE T.T_NO=F.T_NO AND T.TYPE_NO=3)),
       COALESCE(F.CUST_NAME,'عميل نقدي'),COALESCE(F.P_NO,TO_CHAR(F.FS_NO)),COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0)
  FROM FWATIR_SALE F
 WHERE F.FS_NO=:F AND F.TYPE_OP IN(1,2,3,4) AND COALESCE(F.F_DELETE,1)=1
   AND (COALESCE(F.US_NO,F.USER_NO)=:U OR EXISTS(SELECT 1 FROM USERS X WHERE X.US_NO=:U AND (COALESCE(X.MANAGER,0)=1 OR COALESCE(X.STATE_JARD,0)=1)))
""";
            meta.Parameters.Add("F", NpgsqlDbType.Bigint).Value = saleNo;
            meta.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
            await using (var metaReader = await meta.ExecuteReaderAsync(CommandBehavior.SingleRow, ct))
            {
                // Missing and unauthorized sales both end up here, so callers cannot tell them
                // apart.
                if (!await metaReader.ReadAsync(ct)) throw new InvalidOperationException("SALE_NOT_FOUND_OR_NOT_ALLOWED");
                phoneRaw = metaReader.IsDBNull(0) ? null : metaReader.GetValue(0).ToString();
                customer = metaReader.GetValue(1).ToString()!;
                invoice = metaReader.GetValue(2).ToString()!;
                amount = Convert.ToDecimal(metaReader.GetValue(3).ToString());
            }
        }
        // No phone means nothing is queued; 0 signals this instead of an exception.
        if (string.IsNullOrWhiteSpace(phoneRaw)) return 0;
        var phone = WhatsAppPhoneNumberFormatter.NormalizeRecipient(phoneRaw);
        if (string.IsNullOrWhiteSpace(phone)) return 0;
        await using var c = cn.CreateCommand();
        // On a repeated automatic key, a FAILED row is reset to NEW with retries and errors
        // cleared and an immediate next attempt. Other statuses are kept, and media and caption
        // are refreshed either way.
        c.CommandText = automatic
            ? "INSERT INTO WA_OUTBOX(CFG_ID,PHONE_E164,MSG_TYPE,TEXT_BODY,MEDIA_URL,MEDIA_CAPTION,MEDIA_IS_LOCAL,STATUS,CREATED_AT,IDEMPOTENCY_KEY,RECIPIENT_ROLE,SOURCE_TYPE,SOURCE_ID)\nVALUES(1,:PHONE,'media',NULL,:MEDIA,:CAPTION,1,'NEW',CURRENT_TIMESTAMP,:KEY,'CUSTOMER','SALE',:SOURCE)\nON CONFLICT(IDEMPOTENCY_KEY) WHERE IDEMPOTENCY_KEY IS NOT NULL DO UPDATE\n   SET STATUS=CASE WHEN WA_OUTBOX.STATUS='FAILED' THEN 'NEW' ELSE WA_OUTBOX.STATUS END,\n       RETRIES=CASE WHEN WA_OUTBOX.STATUS='FAILED' THEN 0 ELSE WA_OUTBOX.RETRIES END,\n       ERROR_MSG=CASE WHEN WA_OUTBOX.STATUS='FAILED' THEN NULL ELSE WA_OUTBOX.ERROR_MSG END,\n       CLAIMED_AT=CASE WHEN WA_OUTBOX.STATUS='FAILED' THEN NULL ELSE WA_OUTBOX.CLAIMED_AT END,\n       NEXT_ATTEMPT_AT=CASE WHEN WA_OUTBOX.STATUS='FAILED' THEN CURRENT_TIMESTAMP ELSE WA_OUTBOX.NEXT_ATTEMPT_AT END,\n       MEDIA_URL=EXCLUDED.MEDIA_URL,MEDIA_CAPTION=EXCLUDED.MEDIA_CAPTION"
            : "INSERT INTO WA_OUTBOX(CFG_ID,PHONE_E164,MSG_TYPE,TEXT_BODY,MEDIA_URL,MEDIA_CAPTION,MEDIA_IS_LOCAL,STATUS,CREATED_AT) VALUES(1,:PHONE,'media',NULL,:MEDIA,:CAPTION,1,'NEW',CURRENT_TIMESTAMP)";
        c.Parameters.Add("PHONE", NpgsqlDbType.Varchar).Value = phone;
        c.Parameters.Add("MEDIA", NpgsqlDbType.Varchar).Value = Path.GetFullPath(mediaPath);
        // The total prints with two decimals, so 1234.5 becomes 1234.50.
        c.Parameters.Add("CAPTION", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(captionOverride) ? $"عزيزي {customer}\r\nمرفق فاتورتكم رقم {invoice}\r\nالإجمالي: {amount:0.00} ر.س" : captionOverride;
        if (automatic)
        {
            c.Parameters.Add("KEY", NpgsqlDbType.Varchar).Value = $"AUTO-SALE:{saleNo}:{phone}";
            c.Parameters.Add("SOURCE", NpgsqlDbType.Bigint).Value = saleNo;
        }
        // Under ON CONFLICT DO UPDATE, an updated row also counts as 1.
        return await c.ExecuteNonQueryAsync(ct);
    }
}
