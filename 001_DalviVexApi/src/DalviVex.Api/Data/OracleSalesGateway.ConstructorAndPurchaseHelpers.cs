/*
 * Reads and writes purchase, reservation and stock data in a PostgreSQL database through Npgsql,
 * using the connection string that the constructor reads from configuration. The purchase helpers
 * each take a connection and transaction supplied by the caller: NextPurchaseNumbers allocates the
 * invoice numbers, ExistingPurchase looks for a prior purchase by its identifier,
 * InsertPurchaseDetails writes the line rows, and PostPurchaseEntry writes the journal entry.
 * PostPurchaseEntry reads the header row by FS_NO, so that row has to be inserted in the same
 * transaction first. QueueReservationWhatsAppAsync opens its own connection and transaction to
 * queue outbox messages. ReadCurrentStockAsync computes a warehouse quantity from the last stock
 * count plus the movements after it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using DalviVex.Api.Contracts;
using Npgsql;
using NpgsqlTypes;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public OracleSalesGateway(IConfiguration configuration, AccountSessionStore accountSessions)
    {
        _accountSessions = accountSessions;
        // A missing key fails at construction, so no query ever runs without a connection string.
        _connectionString = configuration["PostgreSQL:ConnectionString"]
            ?? throw new InvalidOperationException("PostgreSQL connection string is not configured.");
    }

    /// <summary>
    /// Writes one detail row per priced line, with M numbered from 1 in list order. Every command
    /// is bound to tx, so the rows commit or roll back with the caller's header insert.
    /// </summary>
    private async Task InsertPurchaseDetails(NpgsqlConnection cn, NpgsqlTransaction tx, long fs, List<PurchasePriced> rows, long activityNo, CancellationToken ct)
    {
        for (var x = 0; x < rows.Count; x++)
        {
            var r = rows[x];
            // The stored quantity is in base units. For example, Quantity 2 with Factor 12 gives q
            // = 24.
            var q = r.Line.Quantity * r.Factor;
            // Unit cost per base unit, rounded to 12 decimals. For example, CostBeforeTax 120 with
            // Factor 12 gives gross 10, and a Factor of 0 throws DivideByZeroException.
            var gross = decimal.Round(r.Line.CostBeforeTax / r.Factor, 12, MidpointRounding.AwayFromZero);
            await using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO TAFASIL_SALE(FS_NO,IT_NO,IT_NAME,TOTAL,COST_BEFOR,M,T_COST,P_COST,BARCODE,ADAD,ACT_NO,TEX,TEXPERCENT,COST_BEFOR_ADAD,COSTBFDIS,DISC_PERCENT,DISCOUNT_LINE,EXP_DATE) VALUES(:F,:I,:N,:Q,:CB,:M,:TC,:PC,:B,:AD,:ACT,:TX,:TP,:CBA,:CBD,:DP,:DL,:EX)";
            cmd.Parameters.Add("F", NpgsqlDbType.Bigint).Value = fs;
            cmd.Parameters.Add("I", NpgsqlDbType.Bigint).Value = r.Line.ItemNo;
            cmd.Parameters.Add("N", NpgsqlDbType.Varchar).Value = r.Name;
            cmd.Parameters.Add("Q", NpgsqlDbType.Numeric).Value = q;
            // With gross 10 and a DiscountPercent of 10, CB, TC and PC each store 9.
            cmd.Parameters.Add("CB", NpgsqlDbType.Numeric).Value = gross * (100 - r.Line.DiscountPercent) / 100;
            cmd.Parameters.Add("M", NpgsqlDbType.Integer).Value = x + 1;
            cmd.Parameters.Add("TC", NpgsqlDbType.Numeric).Value = gross * (100 - r.Line.DiscountPercent) / 100;
            cmd.Parameters.Add("PC", NpgsqlDbType.Numeric).Value = gross * (100 - r.Line.DiscountPercent) / 100;
            cmd.Parameters.Add("B", NpgsqlDbType.Varchar).Value = r.Line.Barcode;
            cmd.Parameters.Add("AD", NpgsqlDbType.Numeric).Value = r.Line.Quantity;
            cmd.Parameters.Add("ACT", NpgsqlDbType.Bigint).Value = activityNo;
            cmd.Parameters.Add("TX", NpgsqlDbType.Numeric).Value = r.Tax;
            cmd.Parameters.Add("TP", NpgsqlDbType.Numeric).Value = r.Line.TaxPercent;
            // The discounted line cost in entered units. For example, 120 with a 10 percent
            // discount gives 108.
            cmd.Parameters.Add("CBA", NpgsqlDbType.Numeric).Value = r.Line.CostBeforeTax * (100 - r.Line.DiscountPercent) / 100;
            cmd.Parameters.Add("CBD", NpgsqlDbType.Numeric).Value = r.Line.CostBeforeTax;
            cmd.Parameters.Add("DP", NpgsqlDbType.Numeric).Value = r.Line.DiscountPercent;
            // The total discount amount for the line. For example, Quantity 2, cost 120 and 10
            // percent give 24.
            cmd.Parameters.Add("DL", NpgsqlDbType.Numeric).Value = r.Line.Quantity * r.Line.CostBeforeTax * r.Line.DiscountPercent / 100;
            // Only the date part of the expiry is kept. A null expiry is sent as DBNull.
            cmd.Parameters.Add("EX", NpgsqlDbType.Timestamp).Value = r.Line.ExpiryDate is { } e ? e.Date : DBNull.Value;
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// FS comes from a database sequence, so it is unique across all documents. TW is the next
    /// number within the given type and activity. For example, if no rows match, the result is 0 +
    /// 1 = 1.
    /// </summary>
    private async Task<(long FS, long TW)> NextPurchaseNumbers(NpgsqlConnection cn, NpgsqlTransaction tx, int type, long act, CancellationToken ct)
    {
        await using var n = cn.CreateCommand();
        n.Transaction = tx;
        n.CommandText = "SELECT nextval('fwatir_sale_fs_no') FROM DUAL";
        var fs = Convert.ToInt64((await n.ExecuteScalarAsync(ct))?.ToString());
        await using var s = cn.CreateCommand();
        s.Transaction = tx;
        s.CommandText = "SELECT COALESCE(MAX(TW_NO),0)+1 FROM FWATIR_SALE WHERE TYPE_OP=:T AND ACT_NO=:A";
        s.Parameters.Add("T", NpgsqlDbType.Integer).Value = type;
        s.Parameters.Add("A", NpgsqlDbType.Bigint).Value = act;
        var seq = Convert.ToInt64((await s.ExecuteScalarAsync(ct))?.ToString());
        return (fs, seq);
    }

    /// <summary>
    /// Looks up a purchase of type 5 or 6 by its UUIDSERIAL and returns null when there is none.
    /// The third decimal is amount plus tax, so AMOUNT 100 and NETTAX 15 give 115.
    /// </summary>
    private async Task<PurchaseResponse?> ExistingPurchase(NpgsqlConnection cn, NpgsqlTransaction tx, string id, CancellationToken ct)
    {
        await using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "SELECT FS_NO,COALESCE(TW_NO,0),FS_DATE,COALESCE(AMOUNT,0),COALESCE(NETTAX,0) FROM FWATIR_SALE WHERE UUIDSERIAL=:I AND TYPE_OP IN(5,6)";
        c.Parameters.Add("I", NpgsqlDbType.Varchar).Value = id;
        await using var r = await c.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
        return await r.ReadAsync(ct)
            ? new PurchaseResponse(Convert.ToInt64(r.GetValue(0).ToString()), Convert.ToInt64(r.GetValue(1).ToString()), r.GetDateTime(2),
                Convert.ToDecimal(r.GetValue(3).ToString()), Convert.ToDecimal(r.GetValue(4).ToString()),
                Convert.ToDecimal(r.GetValue(3).ToString()) + Convert.ToDecimal(r.GetValue(4).ToString()))
            : null;
    }

    /// <summary>
    /// Creates one journal header and its balanced lines for purchase fs. Each debit total equals
    /// the credit total.
    /// </summary>
    private async Task PostPurchaseEntry(NpgsqlConnection cn, NpgsqlTransaction tx, long fs, long seq, long act, int type,
        long supplier, long cash, decimal net, decimal tax, bool reverse, CancellationToken ct)
    {
        long k;
        string supplierInvoiceNo;
        DateTime entryDate;
        long yearNo;
        string note;
        await using (var n = cn.CreateCommand())
        {
            n.Transaction = tx;
            n.CommandText = "SELECT nextval('parent_kaid_k_no') FROM DUAL";
            // The journal number comes from its own sequence. It is then used as the header key
            // and as the parent of every line written below.
            k = Convert.ToInt64(await n.ExecuteScalarAsync(ct));
        }
        await using (var n = cn.CreateCommand())
        {
            n.Transaction = tx;
            n.CommandText = "SELECT COALESCE(P_NO,TO_CHAR(FS_NO)),FS_DATE FROM FWATIR_SALE WHERE FS_NO=:F";
            n.Parameters.Add("F", NpgsqlDbType.Bigint).Value = fs;
            await using var invoiceReader = await n.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
            // The header row must already be visible in tx. Otherwise the entry fails before
            // anything is inserted.
            if (!await invoiceReader.ReadAsync(ct))
            {
                throw new InvalidOperationException("PURCHASE_NOT_FOUND");
            }
            // The SQL falls back to FS_NO as text when P_NO is null. The result is trimmed before
            // it goes into the note.
            supplierInvoiceNo = invoiceReader.GetValue(0).ToString()?.Trim() ?? fs.ToString();
            entryDate = invoiceReader.GetDateTime(1).Date;
        }
        await using (var n = cn.CreateCommand())
        {
            n.Transaction = tx;
            // The per-year number restarts for each activity and each calendar year of the invoice
            // date. For example, if entries 1 to 7 exist for that year, this returns 8.
            n.CommandText = "SELECT COALESCE(MAX(TO_NUMBER(K_NO_YEAR)),0)+1 FROM PARENT_KAID WHERE ACT_NO=:A AND EXTRACT(YEAR FROM DT)=EXTRACT(YEAR FROM :ENTRY_DT)";
            n.Parameters.Add("A", NpgsqlDbType.Bigint).Value = act;
            n.Parameters.Add("ENTRY_DT", NpgsqlDbType.Timestamp).Value = entryDate;
            yearNo = Convert.ToInt64((await n.ExecuteScalarAsync(ct))?.ToString());
        }
        // The note marks the entry as a return or not, and embeds seq and the supplier invoice
        // number.
        note = (reverse ? "مرتجع فاتورة مشتريات" : "فاتورة مشتريات") + " رقم " + seq + " - رقم فاتورة المورد " + supplierInvoiceNo;
        await using (var c = cn.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = "INSERT INTO PARENT_KAID(K_NO,DT,NOTES,K_M,STATE_TRANFER,TYPE_KAID,K_NO_YEAR,REF_KAID_NO,REF_NO,ACT_NO) VALUES(:K,TRUNC(:ENTRY_DT),:N,1,1,2,:Y,2,:R,:A)";
            c.Parameters.Add("K", NpgsqlDbType.Bigint).Value = k;
            c.Parameters.Add("N", NpgsqlDbType.Varchar).Value = note;
            c.Parameters.Add("ENTRY_DT", NpgsqlDbType.Timestamp).Value = entryDate;
            c.Parameters.Add("Y", NpgsqlDbType.Bigint).Value = yearNo;
            c.Parameters.Add("R", NpgsqlDbType.Bigint).Value = fs;
            c.Parameters.Add("A", NpgsqlDbType.Bigint).Value = act;
            await c.ExecuteNonQueryAsync(ct);
        }
        // Types 5 and 7 settle against the cash account. All other types settle against the
        // supplier account.
        var cashSettlement = type is 5 or 7;
        var settlement = cashSettlement ? cash : supplier;
        long taxAcc = 0;
        if (tax > 0)
        {
            await using var a = cn.CreateCommand();
            a.Transaction = tx;
            // The tax account is read from row 7 for reversals and row 5 otherwise. It is only
            // fetched when tax is positive, so a zero tax adds no tax line.
            a.CommandText = $"SELECT COALESCE(ACC_NO,0) FROM INIT_TEX WHERE ID_NO={(reverse ? 7 : 5)}";
            taxAcc = Convert.ToInt64((await a.ExecuteScalarAsync(ct))?.ToString());
        }
        Task nds(long account, decimal debit, decimal credit) => WriteJournalLineAsync(cn, tx, k, account, debit, credit, null, ct);
        if (!reverse)
        {
            // A normal purchase debits the fixed account and the tax account and credits the
            // settlement account. For example, net 100 and tax 15 give debits of 100 and 15 and a
            // credit of 115.
            await nds(10200200003L, net, 0);
            if (tax > 0) await nds(taxAcc, tax, 0);
            await nds(settlement, 0, net + tax);
        }
        else
        {
            // A reversal mirrors the normal case: it debits the settlement account for net plus
            // tax and credits the net and tax accounts.
            await nds(settlement, net + tax, 0);
            await nds(10200200003L, 0, net);
            if (tax > 0) await nds(taxAcc, 0, tax);
        }

    }

    /// <summary>
    /// Queues one media message per distinct phone of the reservation owner and the acting user,
    /// and returns how many rows were inserted. Invalid input or a missing file returns 0 without
    /// opening a connection.
    /// </summary>
    public async Task<int> QueueReservationWhatsAppAsync(long userNo, long reservationNo, string mediaPath, CancellationToken ct, bool force = false)
    {
        if (reservationNo <= 0 || string.IsNullOrWhiteSpace(mediaPath) || !File.Exists(mediaPath))
        {
            return 0;
        }

        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await using var tx = cn.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
        try
        {
            long ownerUserNo;
            long transferNo;
            DateTime reservationDate;
            decimal amount;
            string ownerName;
            string sourceWarehouse;
            string targetWarehouse;

            await using (var header = cn.CreateCommand())
            {
                header.Transaction = tx;
                // Only undeleted type 9 documents match. The amount sums each line's cost times
                // quantity plus its tax percentage, rounded to 2 decimals. For example, cost 10,
                // quantity 3 and 15 percent give 34.50.
                header.CommandText = """
SELECT COALESCE(F.US_NO,F.USER_NO),COALESCE(F.TW_NO,F.FS_NO),F.FS_DATE,
       COALESCE((SELECT SUM(ROUND(COALESCE(D.COST_BEFOR,0)*COALESCE(D.TOTAL,0)*(1+COALESCE(D.TEXPERCENT,0)/100),2))
              FROM TAFASIL_SALE D WHERE D.FS_NO=F.FS_NO),0),
       COALESCE(U.U_NAME,COALESCE(U.US_NAME,'')),
       COALESCE(PF.P_NAME,TO_CHAR(F.F_POX)),COALESCE(PT.P_NAME,TO_CHAR(F.T_POX))
  FROM FWATIR_SALE F
  LEFT JOIN USERS U ON U.US_NO=COALESCE(F.US_NO,F.USER_NO)
  LEFT JOIN POX PF ON PF.P_NO=F.F_POX
  LEFT JOIN POX PT ON PT.P_NO=F.T_POX
 WHERE F.FS_NO=:F AND F.TYPE_OP=9 AND COALESCE(F.F_DELETE,1)=1
""";
                header.Parameters.Add("F", NpgsqlDbType.Bigint).Value = reservationNo;
                await using var reader = await header.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
                if (!await reader.ReadAsync(ct))
                {
                    // Throwing here sends control to the catch block, which rolls back and
                    // rethrows.
                    throw new InvalidOperationException("RESERVATION_NOT_FOUND");
                }
                ownerUserNo = Convert.ToInt64(reader.GetValue(0).ToString());
                transferNo = Convert.ToInt64(reader.GetValue(1).ToString());
                reservationDate = reader.GetDateTime(2);
                amount = Convert.ToDecimal(reader.GetValue(3).ToString());
                ownerName = reader.GetValue(4).ToString();
                sourceWarehouse = reader.GetValue(5).ToString();
                targetWarehouse = reader.GetValue(6).ToString();
            }

            var recipients = new List<(string Phone, string Name)>();
            await using (var header = cn.CreateCommand())
            {
                header.Transaction = tx;
                header.CommandText = """
SELECT TO_CHAR(PHONE),COALESCE(U_NAME,COALESCE(US_NAME,''))
  FROM USERS
 WHERE US_NO IN (:OWNER,:ACTOR)
   AND PHONE IS NOT NULL
   AND COALESCE(US_DELETE,0)=0
   AND COALESCE(US_LOCK,0)=0
""";
                header.Parameters.Add("OWNER", NpgsqlDbType.Bigint).Value = ownerUserNo;
                // When no acting user is given, both parameters hold the owner, so at most the
                // owner's row is returned.
                header.Parameters.Add("ACTOR", NpgsqlDbType.Bigint).Value = userNo > 0 ? userNo : ownerUserNo;
                await using var reader = await header.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    recipients.Add((reader.GetValue(0).ToString(), reader.GetValue(1).ToString()));
                }
            }

            var queued = 0;
            var sentPhones = new HashSet<string>(StringComparer.Ordinal);
            foreach (var recipient in recipients)
            {
                var digits = WhatsAppPhoneNumberFormatter.NormalizeRecipient(recipient.Phone);
                // Phones are compared after normalization. Two users with the same number, or a
                // number that normalizes to blank, produce no second message.
                if (string.IsNullOrWhiteSpace(digits) || !sentPhones.Add(digits))
                {
                    continue;
                }
                // Unless force is set, a phone is skipped when an outbox row for the same phone
                // and media path is already new, processing or sent. This keeps repeated calls
                // from queueing the same file twice.
                if (!force)
                {
                    await using var existing = cn.CreateCommand();
                    existing.Transaction = tx;
                    existing.CommandText = "SELECT COUNT(*) FROM WA_OUTBOX WHERE PHONE_E164=:P AND MEDIA_URL=:M AND STATUS IN('NEW','PROCESSING','SENT')";
                    existing.Parameters.Add("P", NpgsqlDbType.Varchar).Value = digits;
                    existing.Parameters.Add("M", NpgsqlDbType.Varchar).Value = mediaPath;
                    if (Convert.ToInt32((await existing.ExecuteScalarAsync(ct))?.ToString() ?? "0") > 0)
                    {
                        continue;
                    }
                }
                // A recipient without a name is addressed by the owner's name.
                var name = string.IsNullOrWhiteSpace(recipient.Name) ? ownerName : recipient.Name;
                // The date uses the invariant culture so the dd-MM-yyyy format does not depend on
                // the server locale.
                var caption = $"عزيزنا {name}\r\nتم إصدار حجز كميات رقم: {reservationNo}\r\nرقم التحويل: {transferNo}\r\nمن: {sourceWarehouse}\r\nإلى: {targetWarehouse}\r\nالتاريخ: {reservationDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)}\r\nإجمالي الحجز: {amount:N2} ريال.";
                await using var insert = cn.CreateCommand();
                insert.Transaction = tx;
                insert.CommandText = "INSERT INTO WA_OUTBOX(CFG_ID,PHONE_E164,MSG_TYPE,TEXT_BODY,MEDIA_URL,MEDIA_CAPTION,MEDIA_IS_LOCAL,STATUS,CREATED_AT) VALUES(1,:PHONE,'media',NULL,:MEDIA,:CAPTION,1,'NEW',CURRENT_TIMESTAMP)";
                insert.Parameters.Add("PHONE", NpgsqlDbType.Varchar).Value = digits;
                insert.Parameters.Add("MEDIA", NpgsqlDbType.Varchar).Value = mediaPath;
                insert.Parameters.Add("CAPTION", NpgsqlDbType.Varchar).Value = caption;
                // The queued count only grows by the rows actually inserted, so skipped recipients
                // are not counted.
                queued += await insert.ExecuteNonQueryAsync(ct);
            }
            // All inserts become visible together on commit. Any failure in the loop discards them
            // all.
            await tx.CommitAsync(ct);
            return queued;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// The IF NOT EXISTS clauses make repeated calls harmless. The command runs without a
    /// transaction.
    /// </summary>
    private static async Task EnsureItemImageSchemaAsync(NpgsqlConnection connection, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "ALTER TABLE ITEMS ADD COLUMN IF NOT EXISTS ITEM_IMAGE BYTEA; ALTER TABLE ITEMS ADD COLUMN IF NOT EXISTS ITEM_IMAGE_TYPE VARCHAR(40);";
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns the quantity of one item in one warehouse as of the reading transaction.
    /// </summary>
    private static async Task<decimal> ReadCurrentStockAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long itemNo, long warehouseNo, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The opening balance is the RASID_BOOK of the latest confirmed, undeleted type 0 document
        // into the warehouse. Only documents numbered above that count are added. With no count,
        // FS_NO is 0, so every document counts as movement. The CASE applies the first matching
        // branch. For example, a count of 50, then 10 received into the warehouse and 4 sent out,
        // gives 56.
        command.CommandText = """
WITH LAST_COUNT AS (
    SELECT COALESCE(MAX(F.FS_NO),0) FS_NO
      FROM FWATIR_SALE F
     WHERE F.TYPE_OP=0 AND COALESCE(F.RASID_OK,0)=1 AND COALESCE(F.F_DELETE,1)=1
       AND F.T_POX=:P
), OPENING AS (
    SELECT COALESCE(SUM(COALESCE(D.RASID_BOOK,0)),0) QTY
      FROM TAFASIL_SALE D CROSS JOIN LAST_COUNT L
     WHERE D.FS_NO=L.FS_NO AND D.IT_NO=:I
), MOVEMENT AS (
    SELECT COALESCE(SUM(CASE
        WHEN F.TYPE_OP IN (3,4,5,6) AND F.T_POX=:P THEN COALESCE(D.TOTAL,0)
        WHEN F.TYPE_OP IN(9,11) AND F.T_POX=:P THEN COALESCE(D.TOTAL,0)
        WHEN F.TYPE_OP IN (1,2,7,8) AND F.F_POX=:P THEN -COALESCE(D.TOTAL,0)
        WHEN F.TYPE_OP IN(9,10) AND F.F_POX=:P THEN -COALESCE(D.TOTAL,0)
        ELSE 0 END),0) QTY
      FROM FWATIR_SALE F
      JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO
      CROSS JOIN LAST_COUNT L
     WHERE D.IT_NO=:I AND COALESCE(F.F_DELETE,1)=1 AND F.FS_NO>L.FS_NO
)
SELECT (SELECT QTY FROM OPENING)+(SELECT QTY FROM MOVEMENT) FROM DUAL
""";
        command.Parameters.Add("P", NpgsqlDbType.Bigint).Value = warehouseNo;
        command.Parameters.Add("I", NpgsqlDbType.Bigint).Value = itemNo;
        // The conversion uses the invariant culture, so the result does not depend on the server
        // locale.
        return Convert.ToDecimal(await command.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
    }
}
