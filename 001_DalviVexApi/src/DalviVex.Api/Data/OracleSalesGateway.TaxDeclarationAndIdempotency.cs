/*
 * Serves reporting and write helpers for the sales gateway over PostgreSQL through Npgsql. The two
 * report methods each open their own connection, check a form permission with
 * RequireFormPermissionAsync before querying, and map every result row into a contract record. The
 * idempotency helpers run inside a transaction the caller owns: the begin helper returns an entity
 * number already stored for a type and request id, or null, and the complete helper stores the new
 * one. Both should run in the same transaction so the advisory lock taken at the start is held
 * until commit. The WhatsApp method reads a purchase header, gathers its warehouse's users with
 * phones and inserts one outbox row per usable phone, all in one transaction.
 */
using System.Data.Common;
using System.Globalization;
using System.Buffers.Text;
using Npgsql;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Builds exactly two bands, taxable (flag 1) first and non-taxable second, because FLAGS
    /// yields two rows sorted descending. Each row calls GETHARAKA, GETHARAKA_TEX and
    /// GETHARAKA_DISCOUNT for the code pairs (1,2), (3,4), (5,6) and (7,8), giving twelve amounts
    /// after the flag.
    /// </summary>
    public async Task<TaxDeclarationReport> GetTaxDeclarationAsync(
        long userNo, DateTime from, DateTime to, long? activityNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // The permission check runs on the open connection before any report SQL is sent.
        await RequireFormPermissionAsync(cn, userNo, "KASHF_haraka", "query", ct);
        await using var c = cn.CreateCommand();
        // P binds the two dates once so every function call sees the same range, and COALESCE
        // turns a null function result into 0 so the later arithmetic never meets DBNull.
        c.CommandText =
            "WITH P AS (SELECT :F DATE_FROM, :T DATE_TO FROM DUAL),\n" +
            "     FLAGS AS (SELECT 1 TAX_FLAG FROM DUAL UNION ALL SELECT 0 TAX_FLAG FROM DUAL)\n" +
            "SELECT X.TAX_FLAG,\n" +
            "       COALESCE(GETHARAKA(1,2,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA_TEX(1,2,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA_DISCOUNT(1,2,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA(3,4,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA_TEX(3,4,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA_DISCOUNT(3,4,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA(5,6,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA_TEX(5,6,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA_DISCOUNT(5,6,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA(7,8,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA_TEX(7,8,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA_DISCOUNT(7,8,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0)\n" +
            "  FROM P CROSS JOIN FLAGS X\n" +
            " ORDER BY X.TAX_FLAG DESC";
        // Only the date part is sent, so a time of day on either bound is dropped.
        c.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = from.Date;
        c.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = to.Date;
        var rows = new List<TaxDeclarationBand>();
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var flag = Convert.ToInt32(r.GetValue(0).ToString());
            // Converts each amount with the invariant culture, so the result does not depend on
            // the server's locale.
            decimal Val(int o) => Convert.ToDecimal(r.GetValue(o), CultureInfo.InvariantCulture);
            var vs = Val(1); var ds = Val(2); var ss = Val(3);
            var vp = Val(4); var dp = Val(5); var sp = Val(6);
            var vr = Val(7); var dr = Val(8); var sr = Val(9);
            var vq = Val(10); var dq = Val(11); var sq = Val(12);
            // Each difference subtracts the second pair's column from the first pair's, and the
            // fourth pair's from the third's. The last argument is the tax difference of the first
            // two pairs minus that of the last two: with ds=150, dp=40, dr=30 and dq=10 it is 110
            // - 20 = 90.
            rows.Add(new TaxDeclarationBand(
                flag == 1 ? "الحركات الخاضعة للضريبة" : "الحركات غير الخاضعة للضريبة / صفرية",
                vs, ds, ss, vp, dp, sp, vs - vp,
                ds - dp, ss - sp, vr, dr, sr, vq, dq, sq, vr - vq,
                dr - dq, sr - sq,
                (ds - dp) - (dr - dq)));
        }
        // The report total is the sum of both bands' NetTax values.
        return new TaxDeclarationReport(from.Date, to.Date, rows, rows.Sum(x => x.NetTax));
    }

    /// <summary>
    /// Lists journal headers whose child lines do not balance, ordered by date and then journal
    /// number.
    /// </summary>
    public async Task<IReadOnlyList<UnbalancedJournalRow>> GetUnbalancedJournalsAsync(
        long userNo, DateTime? from, DateTime? to, long? activityNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "unbalancekaid", "query", ct);
        await using var c = cn.CreateCommand();
        // A row is kept only when total debit and total credit differ by more than .009. For
        // example, 100.00 against 99.995 differs by .005 and is left out. COUNT(*) is the number
        // of child lines in the journal.
        c.CommandText =
            "SELECT P.K_NO,COALESCE(P.K_NO_YEAR,0),P.DT,COALESCE(P.NOTES,''),COALESCE(SUM(C.MADIN),0),COALESCE(SUM(C.DAIN),0),COUNT(*),COALESCE(P.ACT_NO,1)\n" +
            "FROM PARENT_KAID P JOIN CHILD_KAID C ON C.K_NO=P.K_NO WHERE (:F IS NULL OR TRUNC(P.DT)>=TRUNC(:F)) AND (:T IS NULL OR TRUNC(P.DT)<=TRUNC(:T)) AND (:ACT IS NULL OR P.ACT_NO=:ACT)\n" +
            "GROUP BY P.K_NO,P.K_NO_YEAR,P.DT,P.NOTES,P.ACT_NO HAVING ABS(COALESCE(SUM(C.MADIN),0)-COALESCE(SUM(C.DAIN),0))>.009 ORDER BY P.DT,P.K_NO";
        // A missing bound is sent as DBNull, which makes its ":X IS NULL" test true, so that
        // filter is skipped.
        c.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = from.HasValue ? from.Value.Date : DBNull.Value;
        c.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = to.HasValue ? to.Value.Date : DBNull.Value;
        c.Parameters.Add("ACT", NpgsqlTypes.NpgsqlDbType.Bigint).Value = activityNo.HasValue ? activityNo.Value : DBNull.Value;
        var rows = new List<UnbalancedJournalRow>();
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Debit and credit are read once so the difference is computed from the same values
            // stored in the row.
            var debit = ReportMoney(r, 4); var credit = ReportMoney(r, 5);
            rows.Add(new UnbalancedJournalRow(Convert.ToInt64(r.GetValue(0).ToString()),
                Convert.ToInt64(r.GetValue(1).ToString()), r.GetDateTime(2), r.GetValue(3).ToString(),
                debit, credit, debit - credit,
                Convert.ToInt32(r.GetValue(6).ToString()), Convert.ToInt64(r.GetValue(7).ToString())));
        }
        return rows;
    }

    /// <summary>
    /// Trims the value and treats null as empty. Blank or whitespace-only values and values longer
    /// than 128 characters throw with the caller's message. The 128 limit matches the REQUEST_ID
    /// column width. For example, "  abc " comes back as "abc".
    /// </summary>
    private static string ValidateOperationRequestId(string? value, string error)
    {
        var requestId = value?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 128)
            throw new ArgumentException(error);
        return requestId;
    }

    private static async Task<long?> BeginIdempotentOperationAsync(
        NpgsqlConnection cn, NpgsqlTransaction tx, string type, string requestId, CancellationToken ct)
    {
        // Creates the request table on demand inside the caller's transaction, so the first call
        // works on a fresh database.
        await using (var schema = cn.CreateCommand())
        {
            schema.Transaction = tx;
            schema.CommandText =
                "CREATE TABLE IF NOT EXISTS PRITEZO_OPERATION_REQUEST(" +
                "OPERATION_TYPE VARCHAR(40) NOT NULL," +
                "REQUEST_ID VARCHAR(128) NOT NULL," +
                "ENTITY_NO BIGINT NOT NULL," +
                "CREATED_AT TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP," +
                "CONSTRAINT PK_PRITEZO_OPERATION_REQUEST PRIMARY KEY(OPERATION_TYPE,REQUEST_ID))";
            await schema.ExecuteNonQueryAsync(ct);
        }
        // Serialize the first creation attempt without creating an unrelated lock table.
        await using (var schema = cn.CreateCommand())
        {
            schema.Transaction = tx;
            // pg_advisory_xact_lock holds a lock on a hash of "type:requestId" until the
            // transaction ends. A concurrent request with the same key waits here, then finds the
            // row the first request committed. A hash collision between different keys only adds
            // waiting.
            schema.CommandText = "SELECT pg_advisory_xact_lock(hashtextextended(:K,0))";
            schema.Parameters.Add("K", NpgsqlTypes.NpgsqlDbType.Varchar).Value = type + ":" + requestId;
            await schema.ExecuteNonQueryAsync(ct);
        }
        await using var lookup = cn.CreateCommand();
        lookup.Transaction = tx;
        lookup.CommandText = "SELECT ENTITY_NO FROM PRITEZO_OPERATION_REQUEST WHERE OPERATION_TYPE=:T AND REQUEST_ID=:R";
        lookup.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Varchar).Value = type;
        lookup.Parameters.Add("R", NpgsqlTypes.NpgsqlDbType.Varchar).Value = requestId;
        var existing = await lookup.ExecuteScalarAsync(ct);
        // Null means no earlier request was recorded, so the caller should create the entity and
        // then call CompleteIdempotentOperationAsync.
        return existing is null or DBNull ? null : Convert.ToInt64(existing);
    }

    private static async Task CompleteIdempotentOperationAsync(
        NpgsqlConnection cn, NpgsqlTransaction tx, string type, string requestId, long entityNo, CancellationToken ct)
    {
        await using var save = cn.CreateCommand();
        save.Transaction = tx;
        // ON CONFLICT DO NOTHING keeps the first stored entity number and raises no error on a
        // duplicate key.
        save.CommandText =
            "INSERT INTO PRITEZO_OPERATION_REQUEST(OPERATION_TYPE,REQUEST_ID,ENTITY_NO) " +
            "VALUES(:T,:R,:N) ON CONFLICT (OPERATION_TYPE,REQUEST_ID) DO NOTHING";
        save.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Varchar).Value = type;
        save.Parameters.Add("R", NpgsqlTypes.NpgsqlDbType.Varchar).Value = requestId;
        save.Parameters.Add("N", NpgsqlTypes.NpgsqlDbType.Bigint).Value = entityNo;
        await save.ExecuteNonQueryAsync(ct);
    }
/// <summary>
/// Returns how many outbox rows were inserted. The result is 0 when the warehouse has no users with
/// usable phones.
/// </summary>
public async Task<int> QueuePurchaseWhatsAppAsync(long purchaseNo, string mediaPath, CancellationToken ct)
{
    await using var cn = new NpgsqlConnection(_connectionString);
    await cn.OpenAsync(ct);
    await using var tx = cn.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
    try
    {
        long warehouseNo;
        string referenceNo;
        DateTime purchaseDate;
        await using (var header = cn.CreateCommand())
        {
            header.Transaction = tx;
            // Only operation types 5 or 6 whose F_DELETE is 1 or null match. T_POX falls back to
            // F_POX, and P_NO falls back to the text of FS_NO.
            header.CommandText =
                "SELECT COALESCE(T_POX,F_POX),COALESCE(P_NO,TO_CHAR(FS_NO)),FS_DATE " +
                "FROM FWATIR_SALE WHERE FS_NO=:F AND TYPE_OP IN(5,6) AND COALESCE(F_DELETE,1)=1";
            header.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Bigint).Value = purchaseNo;
            await using var reader = await header.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
            // An unknown or excluded purchase aborts here, and the catch block rolls back the
            // transaction.
            if (!await reader.ReadAsync(ct))
                throw new InvalidOperationException("PURCHASE_NOT_FOUND");
            warehouseNo = Convert.ToInt64(reader.GetValue(0).ToString());
            referenceNo = reader.GetValue(1).ToString()!;
            purchaseDate = reader.GetDateTime(2);
        }
        var recipients = new List<(string Phone, string Name)>();
        await using (var header = cn.CreateCommand())
        {
            header.Transaction = tx;
            // Recipients are users of the purchase's warehouse who are not deleted and have a
            // phone. The name falls back from US_NAME to U_NAME and then to an empty string.
            header.CommandText =
                "SELECT TO_CHAR(PHONE),COALESCE(US_NAME,COALESCE(U_NAME,'')) FROM USERS " +
                "WHERE F_POX=:P AND COALESCE(US_DELETE,0)=0 AND PHONE IS NOT NULL";
            header.Parameters.Add("P", NpgsqlTypes.NpgsqlDbType.Bigint).Value = warehouseNo;
            await using var reader = await header.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                recipients.Add((reader.GetValue(0).ToString()!, reader.GetValue(1).ToString()!));
        }
        var queued = 0;
        foreach (var recipient in recipients)
        {
            // A recipient is skipped when normalization returns blank.
            var phone = WhatsAppPhoneNumberFormatter.NormalizeRecipient(recipient.Phone, null);
            if (string.IsNullOrWhiteSpace(phone))
                continue;
            // The caption repeats the same notice in Arabic and English, with the date written as
            // dd-MM-yyyy in the invariant culture.
            var caption = $"عزيزنا، {recipient.Name}\r\n" +
                $"تم تحويل كميات مخزنية كعهدة عليكم برقم: {referenceNo}\r\n" +
                $"بتاريخ {purchaseDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)}\r\n" +
                "يرجى التحقق من الكميات وإشعارنا إذا كانت الكميات غير مطابقة.\r\n" +
                "Dear " + recipient.Name + "\r\n" +
                "Inventory quantities have been transferred to your custody. Ref No.: " + referenceNo + "\r\n" +
                "Date: " + purchaseDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) + "\r\n" +
                "Please verify the quantities and notify us if there is any mismatch.";
            await using var wa = cn.CreateCommand();
            wa.Transaction = tx;
            // Each row uses config 1, media type and a local media file, with status NEW.
            wa.CommandText =
                "INSERT INTO WA_OUTBOX(CFG_ID,PHONE_E164,MSG_TYPE,TEXT_BODY,MEDIA_URL,MEDIA_CAPTION,MEDIA_IS_LOCAL,STATUS,CREATED_AT) " +
                "VALUES(1,:PHONE,'media',NULL,:MEDIA,:CAPTION,1,'NEW',CURRENT_TIMESTAMP)";
            wa.Parameters.Add("PHONE", NpgsqlTypes.NpgsqlDbType.Varchar).Value = phone;
            wa.Parameters.Add("MEDIA", NpgsqlTypes.NpgsqlDbType.Varchar).Value = mediaPath;
            wa.Parameters.Add("CAPTION", NpgsqlTypes.NpgsqlDbType.Varchar).Value = caption;
            queued += await wa.ExecuteNonQueryAsync(ct);
        }
        // Commits only after every insert succeeds. Any failure rolls everything back and
        // rethrows, so no partial set of outbox rows remains.
        await tx.CommitAsync(ct);
        return queued;
    }
    catch
    {
        await tx.RollbackAsync(ct);
        throw;
    }
}
}
