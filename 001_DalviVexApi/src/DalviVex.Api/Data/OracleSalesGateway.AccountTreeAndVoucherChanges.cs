/*
 * Reads and changes manual receipt and payment vouchers, along with their linked journal entries,
 * and reads the chart of accounts. Each public method opens its own connection and checks the
 * caller's form permission first. The voucher update and delete then run inside a transaction that
 * is rolled back when any step throws. The account-tree query runs once a process-wide flag repair
 * of the root account's name has been attempted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<AccountingVoucherResponse> UpdateAccountingVoucherAsync(long voucherNo, AccountingVoucherRequest x, CancellationToken ct)
    {
        // Rejects bad input before touching the database: type must be 1 or 2, the amount must be
        // positive, and both accounts must be positive and different.
        if (voucherNo <= 0 || x.VoucherType is not (1 or 2) || x.Amount <= 0m || x.DebitAccountNo <= 0 || x.CreditAccountNo <= 0 ||
            x.DebitAccountNo == x.CreditAccountNo)
            throw new InvalidOperationException("VOUCHER_FIELDS_INVALID");
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        // Serializable isolation plus the row lock below stop two edits to the same voucher from
        // interleaving.
        await using var tx = cn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            await RequireFormPermissionAsync(cn, x.UserNo, "sanad", "update", ct, tx);
            long serial; int originalType;
            await using (var old = cn.CreateCommand()) { old.Transaction = tx;
                // A null S_DELETE counts as live, so only vouchers not soft-deleted and of type 1
                // or 2 are found and locked.
                old.CommandText = "SELECT COALESCE(SANAD_NO,0),S_TYPE FROM SANAD WHERE S_NO=:S AND COALESCE(S_DELETE,1)=1 AND S_TYPE IN(1,2) FOR UPDATE";
                old.Parameters.Add("S", NpgsqlDbType.Bigint).Value = voucherNo;
                await using var r = await old.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
                if (!await r.ReadAsync(ct)) throw new InvalidOperationException("VOUCHER_NOT_FOUND");
                serial = Convert.ToInt64(r.GetValue(0).ToString()); originalType = Convert.ToInt32(r.GetValue(1).ToString()); }
            // The type cannot change, because the journal rows below keep their debit/credit sides
            // by K_M.
            if (originalType != x.VoucherType) throw new InvalidOperationException("VOUCHER_TYPE_CANNOT_CHANGE");
            var debitName = await ReadAccountNameAsync(cn, tx, x.DebitAccountNo, ct); var creditName = await ReadAccountNameAsync(cn, tx, x.CreditAccountNo, ct);
            // Type 1 checks the debit account against the voucher restriction and type 2 checks
            // the credit account.
            await ValidateVoucherRestrictedAccountAsync(cn, tx, x.VoucherType, x.VoucherType == 1 ? x.DebitAccountNo : x.CreditAccountNo, ct);
            // A default date falls back to today, and the time part is dropped either way.
            var date = (x.Date == default ? DateTime.Today : x.Date).Date;
            var activity = await ResolveVoucherActivityAsync(cn, tx, x.ActivityNo, ct);
            // A blank note becomes a type-specific label followed by the voucher's serial, and any
            // other note is trimmed.
            var note = string.IsNullOrWhiteSpace(x.Note) ? $"{(x.VoucherType == 1 ? "سند قبض" : "سند صرف")} رقم {serial}" : x.Note.Trim();
            await using (var old = cn.CreateCommand()) { old.Transaction = tx;
                old.CommandText = "UPDATE SANAD SET S_DATE=:DT,COST=:C,DAIN=:D,MADIN=:M,NOTE=:N,ACT_NO=:A,SHIK_NO=:CH WHERE S_NO=:S";
                // Amounts are rounded to 2 places with the default to-even midpoint rule, so
                // 10.005 is stored as 10.00 and 10.015 as 10.02.
                old.Parameters.Add("DT", NpgsqlDbType.Date).Value = date; old.Parameters.Add("C", NpgsqlDbType.Numeric).Value = Math.Round(x.Amount,2);
                // In SANAD, DAIN holds the credit account and MADIN holds the debit account.
                old.Parameters.Add("D", NpgsqlDbType.Bigint).Value = x.CreditAccountNo;
                old.Parameters.Add("M", NpgsqlDbType.Bigint).Value = x.DebitAccountNo;
                old.Parameters.Add("N", NpgsqlDbType.Varchar).Value = note;
                old.Parameters.Add("A", NpgsqlDbType.Bigint).Value = activity;
                // A non-numeric cheque number throws here, which rolls back the whole update.
                old.Parameters.Add("CH", NpgsqlDbType.Numeric).Value = string.IsNullOrWhiteSpace(x.ChequeNo) ? DBNull.Value : Convert.ToDecimal(x.ChequeNo);
                old.Parameters.Add("S", NpgsqlDbType.Bigint).Value = voucherNo; await old.ExecuteNonQueryAsync(ct); }
            long? entry = null;
            // REF_KAID_NO=3 ties journal entries to vouchers, and MAX picks the newest entry if
            // there are several. If there is none, only SANAD is updated and the response carries
            // a null entry.
            await using (var old = cn.CreateCommand()) { old.Transaction = tx; old.CommandText = "SELECT MAX(K_NO) FROM PARENT_KAID WHERE REF_KAID_NO=3 AND REF_NO=:R";
                old.Parameters.Add("R", NpgsqlDbType.Bigint).Value = voucherNo; var v = await old.ExecuteScalarAsync(ct); if (v is not null and not DBNull) entry = Convert.ToInt64(v.ToString()); }
            if (entry.HasValue)
            {
                await using (var old = cn.CreateCommand()) { old.Transaction = tx; old.CommandText = "UPDATE PARENT_KAID SET DT=:DT,NOTES=:N,ACT_NO=:A WHERE K_NO=:K";
                    old.Parameters.Add("DT", NpgsqlDbType.Date).Value = date; old.Parameters.Add("N", NpgsqlDbType.Varchar).Value = note; old.Parameters.Add("A", NpgsqlDbType.Bigint).Value = activity; old.Parameters.Add("K", NpgsqlDbType.Bigint).Value = entry.Value; await old.ExecuteNonQueryAsync(ct); }
                await using (var old = cn.CreateCommand()) { old.Transaction = tx;
                    // Rows with K_M=1 become the credit line (credit account, amount in DAIN), and
                    // all other rows become the debit line (debit account, amount in MADIN).
                    old.CommandText = "UPDATE CHILD_KAID SET HISAB_NO=CASE WHEN K_M=1 THEN :CR ELSE :DR END,MADIN=CASE WHEN K_M=2 THEN :AM ELSE 0 END,DAIN=CASE WHEN K_M=1 THEN :AM ELSE 0 END,NOTES=:N,DT=:DT,ACT_NO=:A WHERE K_NO=:K";
                    old.Parameters.Add("CR", NpgsqlDbType.Bigint).Value = x.CreditAccountNo;
                    old.Parameters.Add("DR", NpgsqlDbType.Bigint).Value = x.DebitAccountNo;
                    old.Parameters.Add("AM", NpgsqlDbType.Numeric).Value = Math.Round(x.Amount,2);
                    old.Parameters.Add("N", NpgsqlDbType.Varchar).Value = note;
                    old.Parameters.Add("DT", NpgsqlDbType.Date).Value = date;
                    old.Parameters.Add("A", NpgsqlDbType.Bigint).Value = activity;
                    old.Parameters.Add("K", NpgsqlDbType.Bigint).Value = entry.Value; await old.ExecuteNonQueryAsync(ct); }
            }
            await tx.CommitAsync(ct);
            return new AccountingVoucherResponse(voucherNo,serial,x.VoucherType,date,x.DebitAccountNo,debitName,x.CreditAccountNo,creditName,Math.Round(x.Amount,2),entry);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }
    public async Task DeleteAccountingVoucherAsync(long userNo, long voucherNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        // Journal lines and headers are deleted before the voucher is soft-deleted. If the voucher
        // then proves missing, the rollback restores them.
        await using var tx = cn.BeginTransaction();
        try
        {
            await RequireFormPermissionAsync(cn, userNo, "sanad", "delete", ct, tx);
            await using (var d = cn.CreateCommand()) { d.Transaction = tx;
                // Child lines go first because they are selected through their PARENT_KAID
                // headers, which the next statement removes.
                d.CommandText = "DELETE FROM CHILD_KAID WHERE K_NO IN(SELECT K_NO FROM PARENT_KAID WHERE REF_KAID_NO=3 AND REF_NO=:R)";
                d.Parameters.Add("R", NpgsqlDbType.Bigint).Value = voucherNo; await d.ExecuteNonQueryAsync(ct); }
            await using (var d = cn.CreateCommand()) { d.Transaction = tx;
                d.CommandText = "DELETE FROM PARENT_KAID WHERE REF_KAID_NO=3 AND REF_NO=:R";
                d.Parameters.Add("R", NpgsqlDbType.Bigint).Value = voucherNo; await d.ExecuteNonQueryAsync(ct); }
            await using (var d = cn.CreateCommand()) { d.Transaction = tx;
                // This is a soft delete that sets S_DELETE to 0. A voucher already deleted matches
                // no row and is reported as not found.
                d.CommandText = "UPDATE SANAD SET S_DELETE=0 WHERE S_NO=:S AND COALESCE(S_DELETE,1)=1 AND S_TYPE IN(1,2)";
                d.Parameters.Add("S", NpgsqlDbType.Bigint).Value = voucherNo;
                var count = await d.ExecuteNonQueryAsync(ct);
                if (count == 0) throw new InvalidOperationException("VOUCHER_NOT_FOUND");
            }
            await tx.CommitAsync(ct);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }
    // تحديد مركز التكلفة للحركة اليدوية.
    private static async Task<long> ResolveVoucherActivityAsync(
        NpgsqlConnection cn, NpgsqlTransaction tx, long requested, CancellationToken ct)
    {
        // يقرأ مراكز التكلفة من ACTIVITIES.
        var available = new List<long>();
        await using (var c = cn.CreateCommand()) { c.Transaction = tx;
            c.CommandText = "SELECT ACT_NO FROM ACTIVITIES ORDER BY ACT_NO";
            await using var r = await c.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) available.Add(r.GetInt64(0));
        }
        // Resolves the cost center. With centers {5, 9} a request of 0 fails as required. With
        // only {5} it resolves to 5. A request of 7 fails as invalid.
        if (available.Count == 0) throw new InvalidOperationException("COST_CENTER_NOT_CONFIGURED");
        if (requested <= 0 && available.Count > 1) throw new InvalidOperationException("COST_CENTER_REQUIRED");
        var selected = requested > 0 ? requested : available[0];
        if (!available.Contains(selected)) throw new InvalidOperationException("COST_CENTER_INVALID");
        return selected;
    }
    /// <summary>
    /// A parent of -1 returns every matching account, with no navigation filter.
    /// </summary>
    public Task<IReadOnlyList<AccountTreeRow>> GetAccountTreeAsync(long userNo, string? query, CancellationToken ct)
        => GetAccountTreeAsync(userNo, query, -1L, ct);
    /// <summary>
    /// A non-blank query searches by number or name and ignores parentNo. Otherwise 0 returns the
    /// root accounts and a positive value returns that account's direct children.
    /// </summary>
    public async Task<IReadOnlyList<AccountTreeRow>> GetAccountTreeAsync(long userNo, string? query, long parentNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "acc_tree", "query", ct);
        // This repair runs on this connection outside any transaction, before the tree is read.
        await RepairProtectedRootAccountAsync(cn, ct);
        await using var c = cn.CreateCommand();
        // Only accounts whose number starts with 1 to 4 are returned. The parent comes back null
        // when it is missing, 0, the account itself, or not present in ACC_TREE. The level
        // defaults to the number's digit count.
        c.CommandText = """
SELECT A.ACC_NO,COALESCE(A.ACC_NAME,TO_CHAR(A.ACC_NO)),
CASE WHEN A.PARENT_ACC IS NULL OR A.PARENT_ACC=0 OR A.PARENT_ACC=A.ACC_NO
          OR NOT EXISTS(SELECT 1 FROM ACC_TREE P WHERE P.ACC_NO=A.PARENT_ACC)
     THEN NULL ELSE A.PARENT_ACC END,
COALESCE(A.LEVEL_NO,LENGTH(TO_CHAR(A.ACC_NO))),COALESCE(A.TYPE_ACC,1),COALESCE(A.TYPE_MADIN_DAIN,1),
CASE WHEN EXISTS(SELECT 1 FROM ACC_TREE X WHERE X.PARENT_ACC=A.ACC_NO AND SUBSTR(TO_CHAR(X.ACC_NO),1,1) IN('1','2','3','4')) THEN 1 ELSE 0 END,
CASE WHEN EXISTS(SELECT 1 FROM CHILD_KAID K WHERE K.HISAB_NO=A.ACC_NO) THEN 1 ELSE 0 END
FROM ACC_TREE A
WHERE SUBSTR(TO_CHAR(A.ACC_NO),1,1) IN('1','2','3','4')
AND ((:Q IS NOT NULL AND (TO_CHAR(A.ACC_NO) LIKE :L OR UPPER(COALESCE(A.ACC_NAME,'')) LIKE :L))
  OR (:Q IS NULL AND (:P=-1
      OR (:P=0 AND (A.PARENT_ACC IS NULL OR A.PARENT_ACC=0 OR A.PARENT_ACC=A.ACC_NO OR NOT EXISTS(SELECT 1 FROM ACC_TREE AP WHERE AP.ACC_NO=A.PARENT_ACC)))
      OR (:P>0 AND A.PARENT_ACC=:P))))
ORDER BY LENGTH(TO_CHAR(A.ACC_NO)),A.ACC_NO
""";
        // Q only switches between search and navigation. For example, " ab " gives Q = "ab" and L
        // = "%AB%", which matches against the upper-cased name.
        c.Parameters.Add("Q", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(query) ? DBNull.Value : query.Trim();
        c.Parameters.Add("L", NpgsqlDbType.Varchar).Value = "%" + query?.Trim().ToUpperInvariant() + "%";
        // Postgres parameters are strongly typed; the navigation parameter must stay numeric.
        c.Parameters.Add("P", NpgsqlDbType.Bigint).Value = parentNo;
        var rows = new List<AccountTreeRow>();
        await using var r = await c.ExecuteReaderAsync(ct);
        // The last two columns are 0/1 flags: whether the account has child accounts in range, and
        // whether any journal line posts to it.
        while (await r.ReadAsync(ct)) rows.Add(new AccountTreeRow(
            Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!,
            r.IsDBNull(2) ? null : Convert.ToInt64(r.GetValue(2).ToString()),
            Convert.ToInt32(r.GetValue(3).ToString()), Convert.ToInt32(r.GetValue(4).ToString()), Convert.ToInt32(r.GetValue(5).ToString()),
            Convert.ToInt32(r.GetValue(6).ToString()) == 1, Convert.ToInt32(r.GetValue(7).ToString()) == 1));
        return rows;
    }
    private static async Task RepairProtectedRootAccountAsync(NpgsqlConnection cn, CancellationToken ct)
    {
        // The shared flag lets only the first caller run the update. Later or concurrent callers
        // skip it even while that first attempt is still in flight.
        if (Interlocked.CompareExchange(ref _protectedRootRepairCompleted, 1, 0) != 0) return;
        await using var c = cn.CreateCommand();
        c.CommandText = """
UPDATE ACC_TREE A SET ACC_NAME=:CORRECT_NAME
 WHERE A.ACC_NO=1
   AND (A.PARENT_ACC IS NULL OR A.PARENT_ACC=0 OR A.PARENT_ACC=A.ACC_NO)
   AND COALESCE(A.ACC_NAME,'')<>:CORRECT_NAME
""";
        c.Parameters.Add("CORRECT_NAME", NpgsqlDbType.Varchar).Value = "\u0627\u0644\u0627\u0635\u0648\u0644";
        try
        {
            await c.ExecuteNonQueryAsync(ct);
        }
        catch
        {
            // Clearing the flag on failure lets a later tree request try the repair again.
            Interlocked.Exchange(ref _protectedRootRepairCompleted, 0);
            throw;
        }
    }
}
