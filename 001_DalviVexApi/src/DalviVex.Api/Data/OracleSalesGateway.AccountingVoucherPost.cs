/*
 * Reads and records accounting vouchers in the SANAD table through PostgreSQL. The read path
 * checks the user's "query" permission on the "sanad" form and loads one voucher together with its
 * account and user names. The post path validates the request and then works inside one
 * serializable transaction: it checks "insert" permission, returns the stored result for a
 * repeated request id, allocates the voucher number and per-type serial under a table lock, and
 * inserts the voucher. When the user's POX row allows it, the post path also adds a PARENT_KAID
 * entry with two journal lines. ReadAccountingVoucherResponseAsync rebuilds the response for a
 * repeated request, so its columns must stay in step with what the post path writes.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Returns null when no row matches, including vouchers whose S_TYPE is not 1 or 2 and rows
    /// with S_DELETE set to something other than 1 or null. The permission check runs before the
    /// query, so an unauthorised user fails even for a missing voucher.
    /// </summary>
    public async Task<AccountingVoucherRow?> GetAccountingVoucherForActionAsync(
        long userNo,
        long voucherNo,
        CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "sanad", "query", ct);
        await using var c = cn.CreateCommand();
        c.CommandText =
            """
            SELECT S.S_NO,COALESCE(S.SANAD_NO,0),S.S_TYPE,S.S_DATE,COALESCE(S.ACT_NO,1),S.MADIN,COALESCE(M.ACC_NAME,TO_CHAR(S.MADIN)),S.DAIN,COALESCE(D.ACC_NAME,TO_CHAR(S.DAIN)),COALESCE(S.COST,0),COALESCE(TO_CHAR(S.SHIK_NO),''),COALESCE(S.NOTE,''),COALESCE(U.U_NAME,U.US_NAME)
            FROM SANAD S LEFT JOIN ACC_TREE M ON M.ACC_NO=S.MADIN LEFT JOIN ACC_TREE D ON D.ACC_NO=S.DAIN LEFT JOIN USERS U ON U.US_NO=S.USER_NO
            WHERE S.S_NO=:N AND COALESCE(S.S_DELETE,1)=1 AND S.S_TYPE IN(1,2)
            """;
        c.Parameters.Add("N", NpgsqlDbType.Bigint).Value = voucherNo;
        await using var r = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
        if (!await r.ReadAsync(ct)) return null;
        // Values pass through ToString before Convert so that any numeric column type is accepted.
        // The account-name columns fall back to the account number as text when ACC_TREE has no
        // matching row.
        return new AccountingVoucherRow(Convert.ToInt64(r.GetValue(0).ToString()), Convert.ToInt64(r.GetValue(1).ToString()), Convert.ToInt32(r.GetValue(2).ToString()), r.GetDateTime(3), Convert.ToInt64(r.GetValue(4).ToString()), Convert.ToInt64(r.GetValue(5).ToString()), r.GetValue(6).ToString()!, Convert.ToInt64(r.GetValue(7).ToString()), r.GetValue(8).ToString()!, Convert.ToDecimal(r.GetValue(9).ToString()), r.GetValue(10).ToString()!, r.GetValue(11).ToString()!, r.GetValue(12).ToString()!);
    }

    public async Task<AccountingVoucherResponse> PostAccountingVoucherAsync(
        AccountingVoucherRequest x,
        CancellationToken ct)
    {
        // Both accounts must be positive and different, and the amount must be above zero. For
        // example, an amount of 0, or the same account on both sides, is rejected before any
        // connection is opened.
        if ((x.VoucherType is not (1 or 2)) || x.Amount <= 0 ||
            x.DebitAccountNo <= 0 || x.CreditAccountNo <= 0 ||
            x.DebitAccountNo == x.CreditAccountNo)
            throw new InvalidOperationException("VOUCHER_FIELDS_INVALID");
        var requestId = ValidateOperationRequestId(
            x.RequestId,
            "VOUCHER_REQUEST_ID_INVALID");

        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // Serializable isolation makes the idempotency check, the MAX-based numbering and the
        // inserts one unit. Any exception in the try block is rolled back and rethrown.
        await using var tx = cn.BeginTransaction(
            IsolationLevel.Serializable);
        try
        {
            await RequireFormPermissionAsync(
                cn,
                x.UserNo,
                "sanad",
                "insert",
                ct,
                tx);

            // A non-null result is treated as the voucher number written by an earlier run with
            // the same request id. That stored voucher is returned instead of a new one being
            // created.
            var duplicateVoucherNo = await BeginIdempotentOperationAsync(
                cn,
                tx,
                "ACCOUNTING_VOUCHER",
                requestId,
                ct);
            if (duplicateVoucherNo.HasValue)
            {
                var duplicate = await ReadAccountingVoucherResponseAsync(
                    cn,
                    tx,
                    duplicateVoucherNo.Value,
                    ct);
                // The duplicate path still commits, so the transaction ends cleanly after the
                // read.
                await tx.CommitAsync(ct);
                return duplicate;
            }

            long warehouse, storageZone;
            await using (var c = cn.CreateCommand())
            {
                c.Transaction = tx;
                c.CommandText = "SELECT F_POX,COALESCE(ACT_NO,1) FROM USERS WHERE US_NO=:U AND COALESCE(US_LOCK,0)=0 AND COALESCE(US_DELETE,0)=0";
                c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = x.UserNo;
                await using var r = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
                // The user must exist with US_LOCK and US_DELETE both zero or null. F_POX from
                // this row later selects the POX row that decides whether a journal entry is
                // posted.
                if (!await r.ReadAsync(ct)) throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
                warehouse = Convert.ToInt64(r.GetValue(0).ToString());
                storageZone = Convert.ToInt64(r.GetValue(1).ToString());
            }

            var activity = await ResolveVoucherActivityAsync(cn, tx, x.ActivityNo, ct);
            var debitName = await ReadAccountNameAsync(cn, tx, x.DebitAccountNo, ct);
            var creditName = await ReadAccountNameAsync(cn, tx, x.CreditAccountNo, ct);
            // Only one side is checked against the restriction: the debit account for type 1 and
            // the credit account for type 2.
            await ValidateVoucherRestrictedAccountAsync(
                cn,
                tx,
                x.VoucherType,
                x.VoucherType == 1 ? x.DebitAccountNo : x.CreditAccountNo,
                ct);
            await using (var c = cn.CreateCommand())
            {
                c.Transaction = tx;
                // The exclusive lock stops a concurrent post from reading the same MAX(SANAD_NO)
                // before this insert lands. Without it, two vouchers could receive the same
                // serial.
                c.CommandText = "LOCK TABLE SANAD IN EXCLUSIVE MODE";
                await c.ExecuteNonQueryAsync(ct);
            }
            long no, serial;
            await using (var c = cn.CreateCommand())
            {
                c.Transaction = tx;
                // The serial is counted separately for each voucher type and activity. If the
                // highest SANAD_NO for type 1 in activity 3 is 41, the new serial is 42; with no
                // rows it is 1.
                c.CommandText = "SELECT nextval('sanad_s_no'),COALESCE((SELECT MAX(SANAD_NO) FROM SANAD WHERE S_TYPE=:T AND ACT_NO=:A),0)+1 FROM DUAL";
                c.Parameters.Add("T", NpgsqlDbType.Integer).Value = x.VoucherType;
                c.Parameters.Add("A", NpgsqlDbType.Bigint).Value = activity;
                await using var r = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
                await r.ReadAsync(ct); no = Convert.ToInt64(r.GetValue(0).ToString()); serial = Convert.ToInt64(r.GetValue(1).ToString());
            }
            // A default date means today; otherwise the time part is dropped.
            var date = x.Date == default ? DateTime.Today : x.Date.Date;
            // A blank note is replaced by a label chosen by voucher type followed by the serial,
            // so voucher serial 42 gets a note ending in "42".
            var note = string.IsNullOrWhiteSpace(x.Note) ? $"{(x.VoucherType == 1 ? "سند قبض" : "سند صرف")} رقم {serial}" : x.Note.Trim();
            await using (var c = cn.CreateCommand())
            {
                c.Transaction = tx;
                c.CommandText = """
INSERT INTO SANAD(S_NO,S_DATE,COST,DAIN,MADIN,NOTE,USER_NO,PAY_STATE,S_TYPE,SANAD_NO,S_DELETE,ACT_NO,SHIK_NO)
VALUES(:S,:DT,:C,:D,:M,:N,:U,1,:T,:SN,1,:A,:CH)
""";
                c.Parameters.Add("S", NpgsqlDbType.Bigint).Value = no;
                c.Parameters.Add("DT", NpgsqlDbType.Timestamp).Value = date;
                // Math.Round uses banker's rounding, so 12.345 is stored as 12.34. The same
                // rounded value is written to the journal lines and returned.
                c.Parameters.Add("C", NpgsqlDbType.Numeric).Value = Math.Round(x.Amount, 2);
                // The credit account goes into DAIN and the debit account into MADIN; the read
                // queries map them back the same way.
                c.Parameters.Add("D", NpgsqlDbType.Bigint).Value = x.CreditAccountNo;
                c.Parameters.Add("M", NpgsqlDbType.Bigint).Value = x.DebitAccountNo;
                c.Parameters.Add("N", NpgsqlDbType.Varchar).Value = note;
                c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = x.UserNo;
                c.Parameters.Add("T", NpgsqlDbType.Integer).Value = x.VoucherType;
                c.Parameters.Add("SN", NpgsqlDbType.Bigint).Value = serial;
                c.Parameters.Add("A", NpgsqlDbType.Bigint).Value = activity;
                // A blank cheque number is stored as null. Non-numeric text makes
                // Convert.ToDecimal throw, which rolls back the whole post.
                c.Parameters.Add("CH", NpgsqlDbType.Numeric).Value = string.IsNullOrWhiteSpace(x.ChequeNo) ? DBNull.Value : Convert.ToDecimal(x.ChequeNo);
                await c.ExecuteNonQueryAsync(ct);
            }
            bool post;
            // Posting happens only when GRANT_KAID is 1. A missing POX row gives a null scalar,
            // which Convert.ToInt32 turns into 0, so no entry is posted.
            await using (var c = cn.CreateCommand()) { c.Transaction = tx; c.CommandText = "SELECT COALESCE(GRANT_KAID,0) FROM POX WHERE P_NO=:P"; c.Parameters.Add("P", NpgsqlDbType.Bigint).Value = warehouse; post = Convert.ToInt32((await c.ExecuteScalarAsync(ct))?.ToString()) == 1; }
            long? entryNo = null;
            if (post)
            {
                await using (var c = cn.CreateCommand()) { c.Transaction = tx; c.CommandText = "SELECT nextval('parent_kaid_k_no') FROM DUAL"; entryNo = Convert.ToInt64((await c.ExecuteScalarAsync(ct))?.ToString()); }
                long yearNo;
                // The year number restarts each calendar year for each activity. For a March date
                // it counts the entries from 1 January through 31 December, and the first entry of
                // a year gets 1.
                await using (var c = cn.CreateCommand()) { c.Transaction = tx; c.CommandText = "SELECT COALESCE(MAX(TO_NUMBER(K_NO_YEAR)),0)+1 FROM PARENT_KAID WHERE ACT_NO=:A AND DT>=TRUNC(:D,'YYYY') AND DT<ADD_MONTHS(TRUNC(:D,'YYYY'),12)"; c.Parameters.Add("A", NpgsqlDbType.Bigint).Value = activity; c.Parameters.Add("D", NpgsqlDbType.Timestamp).Value = date.Date; yearNo = Convert.ToInt64((await c.ExecuteScalarAsync(ct))?.ToString()); }
                await using (var c = cn.CreateCommand())
                {
                    c.Transaction = tx;
                    // REF_KAID_NO 3 together with REF_NO set to the voucher number is the link
                    // that ReadAccountingVoucherResponseAsync uses to find this entry again.
                    c.CommandText = "INSERT INTO PARENT_KAID(K_NO,DT,NOTES,K_M,STATE_TRANFER,TYPE_KAID,K_NO_YEAR,REF_KAID_NO,REF_NO,ACT_NO) VALUES(:K,TRUNC(:DT),:N,1,2,1,:Y,3,:R,:A)";
                    c.Parameters.Add("K", NpgsqlDbType.Bigint).Value = entryNo.Value; c.Parameters.Add("DT", NpgsqlDbType.Timestamp).Value = date.Date; c.Parameters.Add("N", NpgsqlDbType.Varchar).Value = note; c.Parameters.Add("Y", NpgsqlDbType.Bigint).Value = yearNo; c.Parameters.Add("R", NpgsqlDbType.Bigint).Value = no; c.Parameters.Add("A", NpgsqlDbType.Bigint).Value = activity;
                    await c.ExecuteNonQueryAsync(ct);
                }
                await Rows(x.CreditAccountNo, 0, Math.Round(x.Amount, 2), 1);
                await Rows(x.DebitAccountNo, Math.Round(x.Amount, 2), 0, 2);
                Task Rows(long accountNo, decimal debit, decimal credit, int no) => WriteJournalLineAsync(cn, tx, entryNo.Value, accountNo, debit, credit, no, ct);
            }
            // The voucher number is recorded against the request id in the same transaction. A
            // retry after commit therefore finds it, and a rollback leaves no record.
            await CompleteIdempotentOperationAsync(
                cn,
                tx,
                "ACCOUNTING_VOUCHER",
                requestId,
                no,
                ct);
            await tx.CommitAsync(ct);
            // The entry number is null when posting was skipped.
            return new AccountingVoucherResponse(no, serial, x.VoucherType, date, x.DebitAccountNo, debitName, x.CreditAccountNo, creditName, Math.Round(x.Amount, 2), entryNo);
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Unlike the public read, this query neither checks permission nor filters on S_TYPE. It
    /// throws when the stored voucher is missing or marked deleted, instead of creating a new one.
    /// </summary>
    private static async Task<AccountingVoucherResponse> ReadAccountingVoucherResponseAsync(
        NpgsqlConnection cn,
        NpgsqlTransaction tx,
        long voucherNo,
        CancellationToken ct)
    {
        await using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = """
SELECT S.S_NO,COALESCE(S.SANAD_NO,0),S.S_TYPE,S.S_DATE,S.MADIN,COALESCE(M.ACC_NAME,TO_CHAR(S.MADIN)),S.DAIN,COALESCE(D.ACC_NAME,TO_CHAR(S.DAIN)),COALESCE(S.COST,0),
(SELECT MAX(K_NO) FROM PARENT_KAID WHERE REF_KAID_NO=3 AND REF_NO=S.S_NO)
FROM SANAD S LEFT JOIN ACC_TREE M ON M.ACC_NO=S.MADIN LEFT JOIN ACC_TREE D ON D.ACC_NO=S.DAIN
WHERE S.S_NO=:S AND COALESCE(S.S_DELETE,1)=1
""";
        c.Parameters.Add("S", NpgsqlDbType.Bigint).Value = voucherNo;
        await using var r = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
        if (!await r.ReadAsync(ct))
            throw new InvalidOperationException(
                "VOUCHER_IDEMPOTENCY_TARGET_NOT_FOUND");
        return new AccountingVoucherResponse(
            Convert.ToInt64(r.GetValue(0).ToString()),
            Convert.ToInt64(r.GetValue(1).ToString()),
            Convert.ToInt32(r.GetValue(2).ToString()),
            r.GetDateTime(3),
            Convert.ToInt64(r.GetValue(4).ToString()),
            r.GetValue(5).ToString()!,
            Convert.ToInt64(r.GetValue(6).ToString()),
            r.GetValue(7).ToString()!,
            Convert.ToDecimal(r.GetValue(8).ToString()),
            r.IsDBNull(9)
                ? null
                : Convert.ToInt64(r.GetValue(9).ToString()));
    }
}
