/*
 * Builds two report aggregates from SQL run over an Npgsql connection. The balance sheet loads the
 * account tree and per-account posting sums. Accounts starting with 1 or 2 become cumulative
 * balances up to the end date, while postings to accounts starting with 3 or 4 inside the range
 * fold into one retained figure. Rows are then grouped by the requested level. A private
 * trial-balance query does a similar grouping for 3 and 4 accounts entirely in SQL, and the
 * cash-movement report combines four aggregate queries after a permission check. Every money
 * column goes through ReportMoney.
 */
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Throws InvalidOperationException for any form name outside the three listed, or when the
    /// start date falls after the end date. Equal dates are accepted, and times of day are ignored.
    /// </summary>
    public async Task<BalanceSheetReport> GetBalanceSheetAsync(
        long userNo, string formName, DateTime from, DateTime to, long? act, int? level, CancellationToken ct)
    {
        if (formName is not ("balance_sheet" or "financial_position" or "balance_public"))
            throw new InvalidOperationException("INVALID_ACCOUNTING_REPORT");
        if (from.Date > to.Date) throw new InvalidOperationException("INVALID_DATE_RANGE");
        // The setup call is awaited before any connection is opened, and its result is not used
        // here, so an exception from it stops the report before any query runs.
        await GetAccountingReportSetupAsync(userNo, formName, ct);
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // Only accounts starting with 1 or 2 are loaded. A missing level falls back to the digit
        // count, so account 1203 without LEVEL_NO gets level 4, and a missing name falls back to
        // the number as text.
        var accounts = new List<(long acc, string name, long? parent, int lvl)>();
        await using (var ca = cn.CreateCommand())
        {
            ca.CommandText = """
                SELECT ACC_NO,COALESCE(ACC_NAME,TO_CHAR(ACC_NO)),PARENT_ACC,COALESCE(LEVEL_NO,LENGTH(TO_CHAR(ACC_NO)))
                FROM ACC_TREE WHERE SUBSTR(TO_CHAR(ACC_NO),1,1) IN('1','2') ORDER BY ACC_NO
                """;
            await using var r = await ca.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                accounts.Add((Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!,
                    r.IsDBNull(2) ? null : Convert.ToInt64(r.GetValue(2).ToString()), Convert.ToInt32(r.GetValue(3).ToString())));
        }

        // Holds one (debit, credit) pair per 1 or 2 account, keyed by account number. The two
        // period totals collect the 3 and 4 accounts instead.
        var postings = new Dictionary<long, (decimal debit, decimal credit)>();
        decimal periodDebit = 0m, periodCredit = 0m;
        await using (var cb = cn.CreateCommand())
        {
            // Accounts starting with 1 or 2 sum every posting up to the end date, which gives
            // cumulative balances, while 3 and 4 count only postings on or after the start date.
            // Other leading digits are filtered out, and a null act disables the ACT_NO filter.
            cb.CommandText = """
                SELECT C.HISAB_NO,
                  COALESCE(SUM(CASE WHEN SUBSTR(TO_CHAR(C.HISAB_NO),1,1) IN('1','2') OR TRUNC(P.DT)>=TRUNC(:F) THEN C.MADIN ELSE 0 END),0),
                  COALESCE(SUM(CASE WHEN SUBSTR(TO_CHAR(C.HISAB_NO),1,1) IN('1','2') OR TRUNC(P.DT)>=TRUNC(:F) THEN C.DAIN ELSE 0 END),0)
                FROM CHILD_KAID C JOIN PARENT_KAID P ON P.K_NO=C.K_NO
                WHERE TRUNC(P.DT)<=TRUNC(:T) AND (:ACT IS NULL OR P.ACT_NO=:ACT)
                  AND SUBSTR(TO_CHAR(C.HISAB_NO),1,1) IN('1','2','3','4')
                GROUP BY C.HISAB_NO
                """;
            cb.Parameters.Add("F", NpgsqlDbType.Timestamp).Value = from.Date;
            cb.Parameters.Add("T", NpgsqlDbType.Timestamp).Value = to.Date;
            cb.Parameters.Add("ACT", NpgsqlDbType.Bigint).Value = act is null ? DBNull.Value : act.Value;
            await using var r = await cb.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var account = Convert.ToInt64(r.GetValue(0).ToString());
                var debit = ReportMoney(r, 1);
                var credit = ReportMoney(r, 2);
                // Accounts are classified by the first character of their decimal text, matching
                // the SUBSTR test in the SQL.
                if (account.ToString()[0] is '3' or '4') { periodDebit += debit; periodCredit += credit; }
                else postings[account] = (debit, credit);
            }
        }
        // Assets subtract credit from debit and liabilities subtract debit from credit. Account 1
        // with debit 500 and credit 200 adds 300 to assets.
        var assets = postings.Where(x => x.Key.ToString()[0] == '1').Sum(x => x.Value.debit - x.Value.credit);
        var liabilities = postings.Where(x => x.Key.ToString()[0] == '2').Sum(x => x.Value.credit - x.Value.debit);
        // With credits of 1000 and debits of 700 on 3 and 4 accounts, retained is 300, which is
        // reported as RetainedEarnings 300 and Loss 0. With the sums reversed it becomes Loss 300.
        var retained = periodCredit - periodDebit;
        // A null level or 11 selects only accounts that received postings. Any other level selects
        // every loaded account at exactly that level, posted or not.
        var selected = (level is null or 11
            ? accounts.Where(x => postings.ContainsKey(x.acc))
            : accounts.Where(x => x.lvl == level!.Value)).ToList();
        var rows = new List<TrialBalanceRow>();
        foreach (var account in selected)
        {
            var prefix = account.acc.ToString();
            // At level null or 11 a row sums only its own account. Otherwise it sums every posting
            // whose number starts with the row's digits, so a level-2 account 12 also takes 121
            // and 1205.
            var values = level is null or 11 ? postings.Where(x => x.Key == account.acc) : postings.Where(x => x.Key.ToString().StartsWith(prefix, StringComparison.Ordinal));
            var debit = values.Sum(x => x.Value.debit);
            var credit = values.Sum(x => x.Value.credit);
            // Rows where both sums are zero are dropped, but equal nonzero sums stay as a
            // zero-balance row.
            if (debit == 0 && credit == 0) continue;
            var balance = debit - credit;
            // Opening columns are always zero here. The signed balance is also split so that at
            // most one of the two side columns is nonzero.
            rows.Add(new TrialBalanceRow(account.acc, account.name, account.parent, account.lvl, 0m, 0m, debit, credit,
                balance > 0 ? balance : 0m, balance < 0 ? -balance : 0m, balance));
        }
        // Difference is zero when assets equal liabilities plus retained. For example, assets
        // 1300, liabilities 1000 and retained 300 give 0.
        var liabilitiesAndEquity = liabilities + retained;
        return new BalanceSheetReport(rows, assets, liabilitiesAndEquity,
            Math.Max(retained, 0m), Math.Max(-retained, 0m), assets - liabilitiesAndEquity);
    }

    /// <summary>
    /// Returns one row for each account starting with 3 or 4 that had postings inside the date
    /// range, filtered and grouped entirely in SQL.
    /// </summary>
    private async Task<IReadOnlyList<TrialBalanceRow>> GetTrialBalanceCore(
        DateTime from, DateTime to, long? act, int? level, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await using var c = cn.CreateCommand();
        // With LV equal to 11, each account joins only its own postings. With a null or any other
        // LV, it joins every posting whose number starts with its digits, and WHERE then keeps
        // only accounts at level LV, or all levels when LV is null. HAVING drops accounts whose
        // postings are all zero or null.
        c.CommandText = """
            SELECT A.ACC_NO,COALESCE(A.ACC_NAME,TO_CHAR(A.ACC_NO)),A.PARENT_ACC,
              COALESCE(A.LEVEL_NO,LENGTH(TO_CHAR(A.ACC_NO))),0,0,
              COALESCE(SUM(C.MADIN),0),COALESCE(SUM(C.DAIN),0)
            FROM ACC_TREE A
            JOIN CHILD_KAID C ON ((:LV=11 AND C.HISAB_NO=A.ACC_NO)
              OR ((:LV IS NULL OR :LV<>11) AND TO_CHAR(C.HISAB_NO) LIKE TO_CHAR(A.ACC_NO)||'%'))
            JOIN PARENT_KAID P ON P.K_NO=C.K_NO AND (:ACT IS NULL OR P.ACT_NO=:ACT)
              AND TRUNC(P.DT) BETWEEN TRUNC(:F) AND TRUNC(:T)
            WHERE SUBSTR(TO_CHAR(A.ACC_NO),1,1) IN('3','4')
              AND (:LV IS NULL OR :LV=11 OR COALESCE(A.LEVEL_NO,LENGTH(TO_CHAR(A.ACC_NO)))=:LV)
            GROUP BY A.ACC_NO,A.ACC_NAME,A.PARENT_ACC,A.LEVEL_NO
            HAVING COALESCE(SUM(ABS(COALESCE(C.MADIN,0))+ABS(COALESCE(C.DAIN,0))),0)>0
            ORDER BY A.ACC_NO
            """;
        c.Parameters.Add("ACT", NpgsqlDbType.Bigint).Value = act is null ? DBNull.Value : act.Value;
        c.Parameters.Add("F", NpgsqlDbType.Timestamp).Value = from.Date;
        c.Parameters.Add("T", NpgsqlDbType.Timestamp).Value = to.Date;
        c.Parameters.Add("LV", NpgsqlDbType.Integer).Value = level is null ? DBNull.Value : level.Value;
        var rows = new List<TrialBalanceRow>();
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Both sums are passed twice after two zero opening values, and the last field is
            // their difference: debit 400 and credit 150 give 250.
            var opD = ReportMoney(r, 6); var opC = ReportMoney(r, 7);
            var open = opD - opC;
            rows.Add(new TrialBalanceRow(
                Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!,
                r.IsDBNull(2) ? null : Convert.ToInt64(r.GetValue(2).ToString()),
                Convert.ToInt32(r.GetValue(3).ToString()),
                0m, 0m, opD, opC, opD, opC, open));
        }
        return rows;
    }

    /// <summary>
    /// Calls RequireFormPermissionAsync for check_inpout with query before any report query runs.
    /// It then aggregates invoices and vouchers in the date range, optionally narrowed to one user
    /// and one warehouse, with all four queries sharing one connection.
    /// </summary>
    public async Task<CashMovementReport> GetCashMovementAsync(
        long userNo, DateTime from, DateTime to, long? warehouse, long? selectedUser, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "check_inpout", "query", ct, null);
        var values = new decimal[8];
        await using (var c = cn.CreateCommand())
        {
            // For each TYPE_OP from 1 to 4, an invoice counts AMOUNT plus NETTAX. When that sum is
            // zero, it counts the value rebuilt from its lines: COST_BEFOR times TOTAL plus tax,
            // each rounded to two places. The last four columns sum T_COST times TOTAL per type,
            // and invoices with F_DELETE other than 1 are excluded, with null counted as kept.
            c.CommandText = """
                SELECT COALESCE(SUM(CASE WHEN F.TYPE_OP=1 THEN COALESCE(NULLIF(COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0),0),D.V,0) ELSE 0 END),0),COALESCE(SUM(CASE WHEN F.TYPE_OP=2 THEN COALESCE(NULLIF(COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0),0),D.V,0) ELSE 0 END),0),COALESCE(SUM(CASE WHEN F.TYPE_OP=3 THEN COALESCE(NULLIF(COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0),0),D.V,0) ELSE 0 END),0),COALESCE(SUM(CASE WHEN F.TYPE_OP=4 THEN COALESCE(NULLIF(COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0),0),D.V,0) ELSE 0 END),0),
                COALESCE(SUM(CASE WHEN F.TYPE_OP=1 THEN D.CST ELSE 0 END),0),COALESCE(SUM(CASE WHEN F.TYPE_OP=2 THEN D.CST ELSE 0 END),0),COALESCE(SUM(CASE WHEN F.TYPE_OP=3 THEN D.CST ELSE 0 END),0),COALESCE(SUM(CASE WHEN F.TYPE_OP=4 THEN D.CST ELSE 0 END),0)
                FROM FWATIR_SALE F LEFT JOIN (SELECT FS_NO,SUM(ROUND(COALESCE(COST_BEFOR,0)*COALESCE(TOTAL,0),2)+ROUND(COALESCE(COST_BEFOR,0)*COALESCE(TOTAL,0)*COALESCE(TEXPERCENT,0)/100,2)) V,SUM(COALESCE(T_COST,0)*COALESCE(TOTAL,0)) CST FROM TAFASIL_SALE GROUP BY FS_NO) D ON D.FS_NO=F.FS_NO
                WHERE COALESCE(F.F_DELETE,1)=1 AND TRUNC(F.FS_DATE) BETWEEN TRUNC(:F) AND TRUNC(:T) AND F.TYPE_OP IN(1,2,3,4) AND (:U IS NULL OR COALESCE(F.US_NO,F.USER_NO)=:U) AND (:P IS NULL OR COALESCE(F.F_POX,F.T_POX)=:P)
                """;
            c.Parameters.Add("F", NpgsqlDbType.Timestamp).Value = from.Date;
            c.Parameters.Add("T", NpgsqlDbType.Timestamp).Value = to.Date;
            c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = selectedUser is null ? DBNull.Value : selectedUser.Value;
            c.Parameters.Add("P", NpgsqlDbType.Bigint).Value = warehouse is null ? DBNull.Value : warehouse.Value;
            await using var r = await c.ExecuteReaderAsync(ct);
            // An aggregate without GROUP BY returns exactly one row even when nothing matches, and
            // COALESCE turns those sums into zero, so the result of ReadAsync is not checked.
            await r.ReadAsync(ct);
            for (var i = 0; i < 8; i++) values[i] = ReportMoney(r, i);
        }
        var discounts = new decimal[4]; decimal replacement = 0, paid = 0, network = 0, charities = 0;
        await using (var c = cn.CreateCommand())
        {
            // paid uses PAY_REAL when it is nonzero, otherwise AMOUNT plus NETTAX minus NETWORK,
            // floored at zero, while network is clamped to between 0 and AMOUNT plus NETTAX. With
            // amount 100, tax 15, network 40 and PAY_REAL 0, paid is 75 and network is 40. With
            // network 200, network becomes 115 and paid becomes 0.
            c.CommandText = """
                SELECT COALESCE(SUM(CASE WHEN TYPE_OP=1 THEN DISCOUNT ELSE 0 END),0),COALESCE(SUM(CASE WHEN TYPE_OP=2 THEN DISCOUNT ELSE 0 END),0),COALESCE(SUM(CASE WHEN TYPE_OP=3 THEN DISCOUNT ELSE 0 END),0),COALESCE(SUM(CASE WHEN TYPE_OP=4 THEN DISCOUNT ELSE 0 END),0),COALESCE(SUM(CASE WHEN TYPE_OP=1 THEN REPLACEMENT ELSE 0 END),0),COALESCE(SUM(CASE WHEN TYPE_OP=1 THEN COALESCE(NULLIF(PAY_REAL,0),GREATEST(COALESCE(AMOUNT,0)+COALESCE(NETTAX,0)-COALESCE(NETWORK,0),0)) ELSE 0 END),0),COALESCE(SUM(CASE WHEN TYPE_OP=1 THEN LEAST(GREATEST(COALESCE(NETWORK,0),0),COALESCE(AMOUNT,0)+COALESCE(NETTAX,0)) ELSE 0 END),0),COALESCE(SUM(CASE WHEN TYPE_OP=1 THEN CHARITIES ELSE 0 END),0) FROM FWATIR_SALE WHERE COALESCE(F_DELETE,1)=1 AND TRUNC(FS_DATE) BETWEEN TRUNC(:F) AND TRUNC(:T) AND TYPE_OP IN(1,2,3,4) AND (:U IS NULL OR COALESCE(US_NO,USER_NO)=:U) AND (:P IS NULL OR COALESCE(F_POX,T_POX)=:P)
                """;
            c.Parameters.Add("F", NpgsqlDbType.Timestamp).Value = from.Date;
            c.Parameters.Add("T", NpgsqlDbType.Timestamp).Value = to.Date;
            c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = selectedUser is null ? DBNull.Value : selectedUser.Value;
            c.Parameters.Add("P", NpgsqlDbType.Bigint).Value = warehouse is null ? DBNull.Value : warehouse.Value;
            await using var r = await c.ExecuteReaderAsync(ct);
            await r.ReadAsync(ct);
            for (var i = 0; i < 4; i++) discounts[i] = ReportMoney(r, i);
            replacement = ReportMoney(r, 4); paid = ReportMoney(r, 5); network = ReportMoney(r, 6); charities = ReportMoney(r, 7);
        }
        decimal receipts, payments;
        await using (var c = cn.CreateCommand())
        {
            // Vouchers are split by S_TYPE 1 and 2. This query filters only by user, so the
            // warehouse argument does not affect receipts and payments.
            c.CommandText = "SELECT COALESCE(SUM(CASE WHEN S_TYPE=1 THEN COST ELSE 0 END),0),COALESCE(SUM(CASE WHEN S_TYPE=2 THEN COST ELSE 0 END),0) FROM SANAD WHERE COALESCE(S_DELETE,1)=1 AND TRUNC(S_DATE) BETWEEN TRUNC(:F) AND TRUNC(:T) AND (:U IS NULL OR USER_NO=:U)";
            c.Parameters.Add("F", NpgsqlDbType.Timestamp).Value = from.Date;
            c.Parameters.Add("T", NpgsqlDbType.Timestamp).Value = to.Date;
            c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = selectedUser is null ? DBNull.Value : selectedUser.Value;
            await using var r = await c.ExecuteReaderAsync(ct);
            await r.ReadAsync(ct);
            receipts = ReportMoney(r, 0); payments = ReportMoney(r, 1);
        }
        decimal netTax;
        await using (var tax = cn.CreateCommand())
        {
            // Tax on types 1 and 2 is added and tax on types 3 and 4 is subtracted. A null or
            // DBNull scalar becomes zero.
            tax.CommandText = "SELECT COALESCE(SUM(CASE WHEN TYPE_OP IN(1,2) THEN COALESCE(NETTAX,0) WHEN TYPE_OP IN(3,4) THEN -COALESCE(NETTAX,0) ELSE 0 END),0) FROM FWATIR_SALE WHERE COALESCE(F_DELETE,1)=1 AND TRUNC(FS_DATE) BETWEEN TRUNC(:F) AND TRUNC(:T) AND TYPE_OP IN(1,2,3,4) AND (:U IS NULL OR COALESCE(US_NO,USER_NO)=:U) AND (:P IS NULL OR COALESCE(F_POX,T_POX)=:P)";
            tax.Parameters.Add("F", NpgsqlDbType.Timestamp).Value = from.Date;
            tax.Parameters.Add("T", NpgsqlDbType.Timestamp).Value = to.Date;
            tax.Parameters.Add("U", NpgsqlDbType.Bigint).Value = selectedUser is null ? DBNull.Value : selectedUser.Value;
            tax.Parameters.Add("P", NpgsqlDbType.Bigint).Value = warehouse is null ? DBNull.Value : warehouse.Value;
            var scalar = await tax.ExecuteScalarAsync(ct);
            netTax = scalar is null or DBNull ? 0m : Math.Round(Convert.ToDecimal(scalar.ToString()), 2);
        }

        var saleEntry = values[0]; var purchaseEntry = values[1]; var saleReturn = values[2]; var purchaseReturn = values[3];
        // Types 3 and 4 reduce both totals. Entry values of 1000, 200, 100 and 50 give entryTotal
        // 1050.
        var entryTotal = saleEntry + purchaseEntry - saleReturn - purchaseReturn;
        var exitTotal = values[4] + values[5] - values[6] - values[7];
        var cashTotal = paid + network;
        // Compares value minus net tax against cost: entry 1050, tax 150 and exit 700 give 200.
        var diff = Math.Round(entryTotal - netTax - exitTotal, 2);
        // Starts from paid, removes the type 3 invoice value, then adds receipts and subtracts
        // payments.
        var remaining = paid - saleReturn + receipts - payments;
        // Arguments are positional. The type 1 to 4 values fill the four Invoices fields, the
        // discounts fill the next four, and the cost sums fill the four NameDate fields.
        return new CashMovementReport(
            values[0], values[1], values[2], values[3],
            discounts[0], discounts[1], discounts[2], discounts[3],
            values[4], values[5], values[6], values[7],
            receipts, payments, replacement, paid, network, charities,
            entryTotal, exitTotal, cashTotal, diff, remaining);
    }

    /// <summary>
    /// Reads a money column through double. Null, NaN and infinity become zero, and values outside
    /// the decimal range clamp to its limits. The rest round to two places with decimal.Round's
    /// default to-even rule, so 2.125 becomes 2.12. Passing through double keeps only about 15 to
    /// 17 significant digits.
    /// </summary>
    private static decimal ReportMoney(NpgsqlDataReader reader, int index)
    {
        if (reader.IsDBNull(index)) return 0m;
        var value = Convert.ToDouble(reader.GetValue(index));
        if (double.IsNaN(value) || double.IsInfinity(value)) return 0m;
        if (value > (double)decimal.MaxValue) return decimal.MaxValue;
        if (value < (double)decimal.MinValue) return decimal.MinValue;
        return decimal.Round((decimal)value, 2);
    }
}
