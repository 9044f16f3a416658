/*
 * Saves and deletes manual journal entries, each a PARENT_KAID header row with CHILD_KAID line
 * rows, inside serializable PostgreSQL transactions. It also reads a filtered voucher report from
 * SANAD. Saving first checks the request in memory, then checks permission, the activity and every
 * line account inside the transaction before writing. For a new entry, an idempotency record keyed
 * by the request id can report an entry saved earlier; in that case the method commits and returns
 * that entry instead of inserting another. Both write paths roll back and rethrow on any
 * exception, while the report runs after a permission check and without a transaction.
 */
using Npgsql;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<JournalEntryDocument> SaveJournalEntryAsync(JournalEntrySaveRequest x, CancellationToken ct)
    {
        // An entry needs at least two lines, and each line must be one-sided. A line of debit 100
        // and credit 0 passes, but debit 0 with credit 0, or debit 5 with credit 5, fails.
        if (x.Date == default || x.ActivityNo <= 0 || x.Lines.Count < 2 || x.Lines.Any(v => v.AccountNo <= 0 || v.Debit < 0 || v.Credit < 0 || (v.Debit > 0 && v.Credit > 0) || (v.Debit == 0 && v.Credit == 0))) throw new InvalidOperationException("JOURNAL_FIELDS_INVALID");
        // Totals are rounded to two decimals before they are compared. For example, debits of
        // 50.004 and 49.996 sum to 100.000 and round to 100.00, which balances credits of 100.
        var debit = Math.Round(x.Lines.Sum(v => v.Debit), 2); var credit = Math.Round(x.Lines.Sum(v => v.Credit), 2);
        if (debit <= 0 || debit != credit) throw new InvalidOperationException("JOURNAL_NOT_BALANCED");
        var requestId = ValidateOperationRequestId(x.RequestId, "JOURNAL_REQUEST_ID_INVALID");
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        await using var tx = cn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            // The same form is checked for the "insert" right when EntryNo is null and for the
            // "update" right otherwise.
            await RequireFormPermissionAsync(cn, x.UserNo, "kaid", x.EntryNo is null ? "insert" : "update", ct, tx);
            await ValidateActivity(cn, tx, x.ActivityNo, ct);
            // Each line's account must exist and be a leaf in ACC_TREE, as checked by
            // ValidateJournalAccount below.
            foreach (var line in x.Lines) await ValidateJournalAccount(cn, tx, line.AccountNo, ct);
            if (x.EntryNo is null)
            {
                // Only new entries go through the idempotency record, so updates are never
                // deduplicated.
                var duplicate = await BeginIdempotentOperationAsync(cn, tx, "JOURNAL_ENTRY", requestId, ct);
                if (duplicate is { } savedNo)
                {
                    // The commit comes first because GetJournalEntryAsync takes no connection, so
                    // its lookup cannot see this transaction.
                    await tx.CommitAsync(ct);
                    return await GetJournalEntryAsync(x.UserNo, savedNo, ct) ?? throw new InvalidOperationException("JOURNAL_IDEMPOTENCY_TARGET_NOT_FOUND");
                }
            }
            long no; long year;
            if (x.EntryNo is null)
            {
                // The exclusive table lock makes concurrent inserts wait. Without it, two inserts
                // could read the same MAX(K_NO_YEAR) and store the same yearly number.
                await using var serialize = cn.CreateCommand(); serialize.Transaction = tx; serialize.CommandText = "LOCK TABLE PARENT_KAID IN EXCLUSIVE MODE"; await serialize.ExecuteNonQueryAsync(ct);
                await using var sequence = cn.CreateCommand(); sequence.Transaction = tx; sequence.CommandText = "SELECT nextval('parent_kaid_k_no') FROM DUAL"; no = Convert.ToInt64(await sequence.ExecuteScalarAsync(ct));
                // The yearly number counts per activity and calendar year of the date. The first
                // entry of a year gets COALESCE(NULL,0)+1 = 1, and if the highest number is 7 the
                // next is 8.
                await using var yearQuery = cn.CreateCommand(); yearQuery.Transaction = tx; yearQuery.CommandText = "SELECT COALESCE(MAX(K_NO_YEAR),0)+1 FROM PARENT_KAID WHERE ACT_NO=:A AND EXTRACT(YEAR FROM DT)=EXTRACT(YEAR FROM :D)"; yearQuery.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = x.ActivityNo; yearQuery.Parameters.Add("D", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = x.Date.Date; year = Convert.ToInt64(await yearQuery.ExecuteScalarAsync(ct));
                // TYPE_KAID is stored as 1, which matches the filter that the update and delete
                // lookups use to recognise a manual entry.
                await using var p = cn.CreateCommand(); p.Transaction = tx; p.CommandText = "INSERT INTO PARENT_KAID(K_NO,K_NO_YEAR,DT,NOTES,K_M,STATE_TRANFER,TYPE_KAID,ACT_NO) VALUES(:K,:Y,:D,:N,1,2,1,:A)";
                p.Parameters.Add("K", NpgsqlTypes.NpgsqlDbType.Bigint).Value = no; p.Parameters.Add("Y", NpgsqlTypes.NpgsqlDbType.Bigint).Value = year; p.Parameters.Add("D", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = x.Date.Date; p.Parameters.Add("N", NpgsqlTypes.NpgsqlDbType.Varchar).Value = x.Notes ?? (object)DBNull.Value; p.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = x.ActivityNo; await p.ExecuteNonQueryAsync(ct);
            }
            else
            {
                // The header row is locked FOR UPDATE and must pass the manual-entry filter, or
                // MANUAL_JOURNAL_NOT_FOUND is thrown. Its existing K_NO_YEAR is kept even if the
                // new date falls in another year.
                no = x.EntryNo.Value; await using var p = cn.CreateCommand(); p.Transaction = tx; p.CommandText = "SELECT COALESCE(K_NO_YEAR,0) FROM PARENT_KAID WHERE K_NO=:K AND COALESCE(TYPE_KAID,1)=1 AND COALESCE(REF_KAID_NO,0) IN(0,1) FOR UPDATE"; p.Parameters.Add("K", NpgsqlTypes.NpgsqlDbType.Bigint).Value = no; var current = await p.ExecuteScalarAsync(ct) ?? throw new InvalidOperationException("MANUAL_JOURNAL_NOT_FOUND"); year = Convert.ToInt64(current);
                await using var u = cn.CreateCommand(); u.Transaction = tx; u.CommandText = "UPDATE PARENT_KAID SET DT=:D,NOTES=:N,ACT_NO=:A WHERE K_NO=:K"; u.Parameters.Add("D", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = x.Date.Date; u.Parameters.Add("N", NpgsqlTypes.NpgsqlDbType.Varchar).Value = x.Notes ?? (object)DBNull.Value; u.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = x.ActivityNo; u.Parameters.Add("K", NpgsqlTypes.NpgsqlDbType.Bigint).Value = no; await u.ExecuteNonQueryAsync(ct);
                // All existing lines are removed so that the request's lines fully replace them
                // below.
                await using var del = cn.CreateCommand(); del.Transaction = tx; del.CommandText = "DELETE FROM CHILD_KAID WHERE K_NO=:K"; del.Parameters.Add("K", NpgsqlTypes.NpgsqlDbType.Bigint).Value = no; await del.ExecuteNonQueryAsync(ct);
            }
            long serial = 0;
            foreach (var ms in x.Lines)
            {
                serial++; await using var p = cn.CreateCommand(); p.Transaction = tx;
                // SER_NO is one more than the highest SER_NO in the whole CHILD_KAID table, not
                // within this entry. If the table's highest is 900, the next line gets 901
                // whatever its K_NO.
                p.CommandText = "INSERT INTO CHILD_KAID(K_NO,SER_NO,HISAB_NO,MADIN,DAIN,NOTES,DT,REF_KAID_NO,K_M,STATE_TRANFER,ACT_NO) VALUES(:K,(SELECT COALESCE(MAX(SER_NO),0)+1 FROM CHILD_KAID),:H,:M,:D,:N,:DT,1,:KM,2,:A)";
                // Line notes are trimmed, and a blank line note falls back to the trimmed header
                // notes, then to NULL. K_M is 2 for debit lines and 1 for credit lines, and a
                // line's own ActivityNo overrides the header's.
                p.Parameters.Add("K", NpgsqlTypes.NpgsqlDbType.Bigint).Value = no; p.Parameters.Add("H", NpgsqlTypes.NpgsqlDbType.Bigint).Value = ms.AccountNo; p.Parameters.Add("M", NpgsqlTypes.NpgsqlDbType.Numeric).Value = Math.Round(ms.Debit, 2); p.Parameters.Add("D", NpgsqlTypes.NpgsqlDbType.Numeric).Value = Math.Round(ms.Credit, 2); p.Parameters.Add("N", NpgsqlTypes.NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(ms.Notes) ? (string.IsNullOrWhiteSpace(x.Notes) ? DBNull.Value : x.Notes.Trim()) : ms.Notes.Trim(); p.Parameters.Add("DT", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = x.Date.Date; p.Parameters.Add("KM", NpgsqlTypes.NpgsqlDbType.Integer).Value = ms.Debit > 0 ? 2 : 1; p.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = ms.ActivityNo ?? x.ActivityNo; await p.ExecuteNonQueryAsync(ct);
            }
            // The idempotency record is completed with the new K_NO inside the same transaction,
            // so it commits or rolls back together with the entry.
            if (x.EntryNo is null) await CompleteIdempotentOperationAsync(cn, tx, "JOURNAL_ENTRY", requestId, no, ct);
            await tx.CommitAsync(ct); return await GetJournalEntryAsync(x.UserNo, no, ct);
        }
        catch { if (tx.Connection is not null) await tx.RollbackAsync(ct); throw; }
    }
    /// <summary>
    /// A null serialNo deletes the whole entry, lines first and then the header. A given serialNo
    /// deletes only that one line and throws JOURNAL_LINE_NOT_FOUND if no row matched.
    /// </summary>
    public async Task DeleteJournalEntryAsync(long userNo, long entryNo, long? serialNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        await using var tx = cn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            await RequireFormPermissionAsync(cn, userNo, "kaid", "delete", ct, tx);
            // This uses the same manual-entry filter as the update path, so entries outside it
            // cannot be deleted here.
            await using var cc = cn.CreateCommand(); cc.Transaction = tx; cc.CommandText = "SELECT COUNT(*) FROM PARENT_KAID WHERE K_NO=:K AND COALESCE(TYPE_KAID,1)=1 AND COALESCE(REF_KAID_NO,0) IN(0,1)"; cc.Parameters.Add("K", NpgsqlTypes.NpgsqlDbType.Bigint).Value = entryNo; if (Convert.ToInt32(await cc.ExecuteScalarAsync(ct)) == 0) throw new InvalidOperationException("MANUAL_JOURNAL_NOT_FOUND");
            if (serialNo is null)
            {
                await using var d = cn.CreateCommand(); d.Transaction = tx; d.CommandText = "DELETE FROM CHILD_KAID WHERE K_NO=:K"; d.Parameters.Add("K", NpgsqlTypes.NpgsqlDbType.Bigint).Value = entryNo; await d.ExecuteNonQueryAsync(ct);
                await using var dp = cn.CreateCommand(); dp.Transaction = tx; dp.CommandText = "DELETE FROM PARENT_KAID WHERE K_NO=:K"; dp.Parameters.Add("K", NpgsqlTypes.NpgsqlDbType.Bigint).Value = entryNo; await dp.ExecuteNonQueryAsync(ct);
            }
            else
            {
                await using var d = cn.CreateCommand(); d.Transaction = tx;
                d.CommandText = "DELETE FROM CHILD_KAID WHERE K_NO=:K AND SER_NO=:S"; d.Parameters.Add("K", NpgsqlTypes.NpgsqlDbType.Bigint).Value = entryNo; d.Parameters.Add("S", NpgsqlTypes.NpgsqlDbType.Bigint).Value = serialNo.Value; if (await d.ExecuteNonQueryAsync(ct) == 0) throw new InvalidOperationException("JOURNAL_LINE_NOT_FOUND");
            }
            await tx.CommitAsync(ct);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>
    /// This only checks that the activity number exists in ACTIVITIES.
    /// </summary>
    private static async Task ValidateActivity(NpgsqlConnection cn, NpgsqlTransaction tx, long no, CancellationToken ct)
    { await using var c = cn.CreateCommand(); c.Transaction = tx; c.CommandText = "SELECT COUNT(*) FROM ACTIVITIES WHERE ACT_NO=:A"; c.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = no; if (Convert.ToInt32(await c.ExecuteScalarAsync(ct))==0) throw new InvalidOperationException("ACTIVITY_NOT_FOUND"); }
    /// <summary>
    /// An account counts as valid only if it exists and no ACC_TREE row names it as PARENT_ACC,
    /// which means it has no children.
    /// </summary>
    private static async Task ValidateJournalAccount(NpgsqlConnection cn, NpgsqlTransaction tx, long no, CancellationToken ct)
    { await using var c = cn.CreateCommand(); c.Transaction = tx; c.CommandText = "SELECT COUNT(*) FROM ACC_TREE A WHERE A.ACC_NO=:H AND NOT EXISTS(SELECT 1 FROM ACC_TREE C WHERE C.PARENT_ACC=A.ACC_NO)"; c.Parameters.Add("H", NpgsqlTypes.NpgsqlDbType.Bigint).Value = no; if (Convert.ToInt32(await c.ExecuteScalarAsync(ct))==0) throw new InvalidOperationException("ACCOUNT_NOT_FOUND"); }

    public async Task<IReadOnlyList<VoucherReportRow>> GetVoucherReportAsync(long userNo, DateTime from, DateTime to, int? voucherType, long? accountNo, long? selectedUserNo, long? activityNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // A null transaction is passed because this read opens none.
        await RequireFormPermissionAsync(cn, userNo, "report_all", "query", ct, null);
        await using var c = cn.CreateCommand();
        // The query keeps rows with S_DELETE null or 1 and S_TYPE 1 or 2, and compares whole days.
        // A null filter parameter makes its "IS NULL OR" test true, which switches that filter
        // off. Names fall back from the ACC_TREE name to the TYPE_ACCOUNT name to the number as
        // text.
        c.CommandText = """
        SELECT S.S_NO,COALESCE(S.SANAD_NO,0),S.S_TYPE,S.S_DATE,S.MADIN,COALESCE(M.ACC_NAME,COALESCE(MT.T_NAME,TO_CHAR(S.MADIN))),S.DAIN,COALESCE(D.ACC_NAME,COALESCE(DT.T_NAME,TO_CHAR(S.DAIN))),COALESCE(S.COST,0),COALESCE(S.NOTE,''),S.USER_NO,COALESCE(U.U_NAME,COALESCE(U.US_NAME,TO_CHAR(S.USER_NO))),COALESCE(S.ACT_NO,1)
        FROM SANAD S LEFT JOIN ACC_TREE M ON M.ACC_NO=S.MADIN LEFT JOIN TYPE_ACCOUNT MT ON MT.T_NO=S.MADIN LEFT JOIN ACC_TREE D ON D.ACC_NO=S.DAIN LEFT JOIN TYPE_ACCOUNT DT ON DT.T_NO=S.DAIN LEFT JOIN USERS U ON U.US_NO=S.USER_NO
        WHERE COALESCE(S.S_DELETE,1)=1 AND S.S_TYPE IN(1,2) AND TRUNC(S.S_DATE) BETWEEN TRUNC(:F) AND TRUNC(:T)
        AND (:VT IS NULL OR S.S_TYPE=:VT) AND (:AC IS NULL OR S.MADIN=:AC OR S.DAIN=:AC) AND (:U IS NULL OR S.USER_NO=:U) AND (:ACT IS NULL OR S.ACT_NO=:ACT)
        ORDER BY S.S_DATE,S.S_NO
        """;
        // Both bounds are cut to the day, so the range includes every row on the "to" date.
        c.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = from.Date;
        c.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = to.Date;
        // A null filter is sent as DBNull so that ":VT IS NULL" evaluates true in SQL.
        c.Parameters.Add("VT", NpgsqlTypes.NpgsqlDbType.Integer).Value = (object?)voucherType ?? DBNull.Value;
        c.Parameters.Add("AC", NpgsqlTypes.NpgsqlDbType.Bigint).Value = (object?)accountNo ?? DBNull.Value;
        c.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = (object?)selectedUserNo ?? DBNull.Value;
        c.Parameters.Add("ACT", NpgsqlTypes.NpgsqlDbType.Bigint).Value = (object?)activityNo ?? DBNull.Value;
        var rows = new List<VoucherReportRow>();
        // Numeric columns are read as text and parsed, so whatever numeric type the driver returns
        // converts to long or int. The amount column is read through ReportMoney.
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), Convert.ToInt64(r.GetValue(1).ToString()), Convert.ToInt32(r.GetValue(2).ToString()), r.GetDateTime(3), Convert.ToInt64(r.GetValue(4).ToString()), r.GetValue(5).ToString()!, Convert.ToInt64(r.GetValue(6).ToString()), r.GetValue(7).ToString()!, ReportMoney(r, 8), r.GetValue(9).ToString()!, Convert.ToInt64(r.GetValue(10).ToString()), r.GetValue(11).ToString()!, Convert.ToInt64(r.GetValue(12).ToString())));
        return rows;
    }
}
