/*
 * Reads purchase invoices from FWATIR_SALE and TAFASIL_SALE. GetReturnablePurchaseAsync loads one
 * purchase (TYPE_OP 5 or 6) and the lines that still have quantity left after return invoices
 * (TYPE_OP 7 or 8) whose REF_BACK names it. It also returns a count and cost of lines with nothing
 * left. SearchPurchasesAsync lists up to 100 purchases and returns that match optional filters,
 * with each invoice's lines folded into summary strings and flags. Both read only rows whose
 * F_DELETE is null or 1 and call RequireFormPermissionAsync first.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<ReturnablePurchase?> GetReturnablePurchaseAsync(long userNo, long purchaseNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "fwatir_out", "query", ct);
        // SUPPLIERS is an inner join, so a purchase whose T_NO has no supplier row is treated as
        // not found; POX and DIVISIONS are left joins.
        const string header = """
            SELECT B.FS_NO,B.FS_DATE,B.T_NO,S.T_NAME,B.P_NO,W.P_NAME,B.COMMITED_BUY,COALESCE(B.ACT_NO,0),
                   COALESCE(N.NAME_A,''),COALESCE(B.TIME,'')
              FROM FWATIR_SALE B JOIN SUPPLIERS S ON S.T_NO=B.T_NO LEFT JOIN POX W ON W.P_NO=B.P_NO
                   LEFT JOIN DIVISIONS N ON N.NO_A=B.ACT_NO
             WHERE B.FS_NO=:N AND B.TYPE_OP IN(5,6) AND COALESCE(B.F_DELETE,1)=1
            """;
        // Remaining quantity is T_TOTAL minus the TOTAL already returned for the same item. With
        // T_TOTAL 10 and returns of 3 and 2 it is 5 and the line is listed; with returns totalling
        // 10 it is 0, and the repeated expression in WHERE drops the line. REF_BACK is text, hence
        // the cast of :N.
        const string rows = """
            SELECT TD_NO,IT_NO,I.IT_NAME,D.BAR_NO,D.TOTAL,COALESCE(D.GIFT_T,0),COALESCE(D.T_TOTAL,0),
                   COALESCE(D.T_TOTAL,0)-COALESCE((SELECT SUM(R.TOTAL) FROM FWATIR_SALE B JOIN TAFASIL_SALE R ON R.FS_NO=B.FS_NO
                   WHERE B.TYPE_OP IN(7,8) AND B.REF_BACK=CAST(:N AS text) AND R.IT_NO=D.IT_NO AND COALESCE(B.F_DELETE,1)=1),0),
                   COALESCE(D.COST_BEFOR_ADAD,0),
                   D.EXPIRE_IN,D.T_PRICE,D.COST_BEFOR,D.TEXPERCENT,COALESCE(I.C_MIN,0),COALESCE(I.RAS_NUM_OF,0),COALESCE(I.IT_UNIT,0)
              FROM TAFASIL_SALE D
              JOIN ITEMS I ON I.IT_NO=D.IT_NO
             WHERE D.FS_NO=:N
               AND COALESCE(D.T_TOTAL,0)-COALESCE((SELECT SUM(R.TOTAL) FROM FWATIR_SALE B JOIN TAFASIL_SALE R ON R.FS_NO=B.FS_NO
                   WHERE B.TYPE_OP IN(7,8) AND B.REF_BACK=CAST(:N AS text) AND R.IT_NO=D.IT_NO AND COALESCE(B.F_DELETE,1)=1),0)>0
             ORDER BY COALESCE(D.BUY_LINE,D.TD_NO),D.TD_NO
            """;
        await using var hc = cn.CreateCommand();
        hc.CommandText = header;
        hc.Parameters.Add("N", NpgsqlDbType.Numeric).Value = purchaseNo;
        await using var hr = await hc.ExecuteReaderAsync(ct);
        if (!await hr.ReadAsync(ct)) return null;
        var ret = Convert.ToInt32(hr.GetValue(12).ToString()) == 1;
        var p = hr.GetValue(0).ToString()!;
        // A null FS_DATE becomes DateTime's default value instead of throwing.
        var date = hr.IsDBNull(1) ? new DateTime() : Convert.ToDateTime(hr.GetValue(1));
        var supplierNo = Convert.ToInt64(hr.GetValue(2).ToString()!);
        var supplierName = hr.GetValue(3).ToString()!;
        var warehouseNo = Convert.ToInt64(hr.GetValue(4).ToString()!);
        var warehouseName = hr.GetValue(5).ToString()!;
        var confirmed = Convert.ToInt32(hr.GetValue(6).ToString()!) == 1;
        var activityNo = Convert.ToInt64(hr.GetValue(7).ToString()!);
        var activityName = hr.GetValue(8).ToString()!;
        var entryTime = (hr.GetValue(9).ToString() ?? "").Trim();
        // Times stored without a leading zero are padded, so 9:05:30 becomes 09:05:30.
        if (entryTime.Length == 7) entryTime = "0" + entryTime;

        // One command object serves the summary, the line list and the per-line lookups, so its
        // text and parameters are swapped between them.
        await using var dc = cn.CreateCommand();
        dc.Parameters.Add("N", NpgsqlDbType.Numeric).Value = purchaseNo;
        var list = new List<ReturnablePurchaseLine>();
        var deletedCount = 0;
        var deletedTotal = 0m;
        // Counts lines with no positive T_TOTAL (a null counts as 0) and sums their cost, taking
        // T_TOTALCOST_BEFOR or else COST_BEFOR times TOTAL.
        dc.CommandText = """
            SELECT COUNT(*), COALESCE(SUM(COALESCE(T_TOTALCOST_BEFOR, COST_BEFOR*TOTAL)), 0) FROM TAFASIL_SALE WHERE FS_NO=:N AND COALESCE(T_TOTAL,0)<=0
            """;
        await using (var dr = await dc.ExecuteReaderAsync(ct))
        {
            if (await dr.ReadAsync(ct))
            {
                // Only the count is parsed with the invariant culture; the sum uses the current
                // culture.
                deletedCount = Convert.ToInt32(dr.GetValue(0).ToString() ?? "0", System.Globalization.CultureInfo.InvariantCulture);
                deletedTotal = Convert.ToDecimal(dr.GetValue(1).ToString() ?? "0");
            }
        }
        dc.CommandText = rows;
        await using var dr2 = await dc.ExecuteReaderAsync(ct);
        while (await dr2.ReadAsync(ct))
        {
            var itid = Convert.ToInt64(dr2.GetValue(1).ToString()!);
            // Looks up T_TYPE on the TASNIF row of the line's item, and a missing value reads as
            // 0.
            dc.CommandText = "SELECT COALESCE(T_TYPE,0) FROM TASNIF WHERE TA_NO=(SELECT TA_NO FROM ITEMS WHERE IT_NO=:I)";
            dc.Parameters.Clear();
            dc.Parameters.Add("I", NpgsqlDbType.Numeric).Value = itid;
            var taType = Convert.ToInt32(await dc.ExecuteScalarAsync(ct) ?? 0);
            // Lines whose type is 3 are skipped, and the command is reset to the line query with
            // its N parameter.
            if (taType == 3)
            {
                dc.CommandText = rows;
                dc.Parameters.Clear();
                dc.Parameters.Add("N", NpgsqlDbType.Numeric).Value = purchaseNo;
                continue;
            }
            // Null cost and expiry columns map to null instead of throwing.
            var totalCostPrice = dr2.IsDBNull(7) ? (decimal?)null : Convert.ToDecimal(dr2.GetValue(7).ToString()!);
            var expiry = dr2.IsDBNull(12) ? (DateTime?)null : Convert.ToDateTime(dr2.GetValue(12));
            list.Add(new ReturnablePurchaseLine(
                Convert.ToInt64(dr2.GetValue(0).ToString()!), itid, dr2.GetValue(2).ToString()!,
                dr2.GetValue(3).ToString()!, Convert.ToDecimal(dr2.GetValue(4).ToString()!), Convert.ToDecimal(dr2.GetValue(5).ToString()!),
                Convert.ToDecimal(dr2.GetValue(6).ToString()!), Convert.ToDecimal(dr2.GetValue(7).ToString()!), Convert.ToDecimal(dr2.GetValue(8).ToString()!),
                totalCostPrice,
                Convert.ToDecimal(dr2.GetValue(9).ToString()!), Convert.ToDecimal(dr2.GetValue(10).ToString()!), Convert.ToDecimal(dr2.GetValue(11).ToString()!),
                expiry, Convert.ToDecimal(dr2.GetValue(13)?.ToString() ?? "1", System.Globalization.CultureInfo.InvariantCulture)));
        }
        // The deleted-lines total is rounded to 2 places with Math.Round's default to-even rule,
        // so 12.345 becomes 12.34.
        return new ReturnablePurchase(purchaseNo, date, supplierNo, supplierName, warehouseNo, warehouseName, confirmed, ret, activityNo, activityName, entryTime, deletedCount, Math.Round(deletedTotal, 2), list);
    }
    public async Task<IReadOnlyList<PurchaseSearchRow>> SearchPurchasesAsync(long userNo, long? supplierNo, DateTime? from, DateTime? to, string? itemQuery, int? paymentType, int? confirmed, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "fwatir_in|fwatir_out", "query", ct);
        // These two conditions always apply. Each filter below appends its condition and its
        // parameter together, and all conditions are joined with AND.
        var where = new List<string> { "B.TYPE_OP IN(5,6,7,8)", "COALESCE(B.F_DELETE,1)=1" };
        await using var c = cn.CreateCommand();
        if (supplierNo.HasValue) { where.Add("B.T_NO=:S"); c.Parameters.Add("S", NpgsqlDbType.Numeric).Value = supplierNo.Value; }
        // Both bounds are cut to midnight, so the upper bound keeps only rows dated at or before
        // midnight of the to day.
        if (from.HasValue) { where.Add("B.FS_DATE>=:FROM"); c.Parameters.Add("FROM", NpgsqlDbType.Timestamp).Value = from.Value.Date; }
        if (to.HasValue) { where.Add("B.FS_DATE<=:TO"); c.Parameters.Add("TO", NpgsqlDbType.Timestamp).Value = to.Value.Date; }
        if (paymentType.HasValue) { where.Add("B.TYPE_OP=:T"); c.Parameters.Add("T", NpgsqlDbType.Numeric).Value = paymentType.Value; }
        // A null COMMITED_BUY counts as 1.
        if (confirmed.HasValue) { where.Add("COALESCE(B.COMMITED_BUY,1)=:CONF"); c.Parameters.Add("CONF", NpgsqlDbType.Numeric).Value = confirmed.Value; }
        // A non-blank itemQuery matches invoices with any line whose item number equals it as
        // text, or whose barcode or item name contains it, ignoring case.
        if (!string.IsNullOrWhiteSpace(itemQuery))
        {
            where.Add("EXISTS(SELECT 1 FROM TAFASIL_SALE DX LEFT JOIN ITEMS IX ON IX.IT_NO=DX.IT_NO WHERE DX.FS_NO=B.FS_NO AND (DX.IT_NO::text=:Q OR DX.BAR_NO ILIKE :QLIKE OR COALESCE(IX.IT_NAME,'') ILIKE :QLIKE))");
            c.Parameters.Add("Q", NpgsqlDbType.Varchar).Value = itemQuery.Trim();
            c.Parameters.Add("QLIKE", NpgsqlDbType.Varchar).Value = $"%{itemQuery.Trim()}%";
        }
        // Lines fold into per-invoice summaries: number and name pairs for lines with IT_NO above
        // 0 (otherwise the shadow tag), a distinct barcode list, and two BOOL_OR flags for whether
        // any line has a positive or a non-positive IT_NO. The amount is AMOUNT plus NETTAX, and
        // results are newest first by FS_DATE, then FS_NO.
        c.CommandText = $"""
            SELECT B.FS_NO,B.FS_DATE,B.T_NO,COALESCE(S.T_NAME,B.CUST_NAME,''),B.P_NO,COALESCE(W.P_NAME,''),B.TYPE_OP,
                   COALESCE(B.AMOUNT,0)+COALESCE(B.NETTAX,0),B.REF_BACK,
                   COALESCE(STRING_AGG(CASE WHEN D.IT_NO>0 THEN D.IT_NO||':'||COALESCE(I.IT_NAME,'') ELSE NULLIF(SFB.TAG,'') END, ',' ORDER BY D.BUY_LINE,D.TD_NO),''),
                   COALESCE(STRING_AGG(DISTINCT NULLIF(D.BAR_NO,''),',' ORDER BY NULLIF(D.BAR_NO,'')),''),
                   BOOL_OR(D.IT_NO>0),BOOL_OR(D.IT_NO<=0),
                   COALESCE(B.COMMITED_BUY,1),
                   COALESCE(B.TIME,'')
              FROM FWATIR_SALE B LEFT JOIN SUPPLIERS S ON S.T_NO=B.T_NO LEFT JOIN POX W ON W.P_NO=B.P_NO
                   LEFT JOIN TAFASIL_SALE D ON D.FS_NO=B.FS_NO LEFT JOIN ITEMS I ON I.IT_NO=D.IT_NO
                   LEFT JOIN SHADOW_FWATIR_SALE_BUY SFB ON SFB.FS_NO=B.FS_NO
             WHERE {string.Join(" AND ", where)}
             GROUP BY B.FS_NO,B.FS_DATE,B.T_NO,S.T_NAME,B.CUST_NAME,B.P_NO,W.P_NAME,B.TYPE_OP,B.AMOUNT,B.NETTAX,B.REF_BACK,B.COMMITED_BUY,B.TIME
             ORDER BY B.FS_DATE DESC,B.FS_NO DESC LIMIT 100
            """;
        await using var r = await c.ExecuteReaderAsync(ct);
        var list = new List<PurchaseSearchRow>();
        while (await r.ReadAsync(ct))
        {
            var type = Convert.ToInt32(r.GetValue(6).ToString()!);
            // Types 7 and 8 are labelled return; 5 and 6 are labelled purchase.
            var entryType = type is 7 or 8 ? "return" : "purchase";
            // A COMMITED_BUY equal to 1 becomes true, and null text columns become empty strings.
            list.Add(new PurchaseSearchRow(Convert.ToInt64(r.GetValue(0).ToString()!), Convert.ToDateTime(r.GetValue(1)), Convert.ToInt64(r.GetValue(2).ToString()!), r.GetValue(3).ToString()!, Convert.ToInt64(r.GetValue(4).ToString()!), r.GetValue(5).ToString()!, type, Convert.ToDecimal(r.GetValue(7).ToString()!), r.GetValue(8).ToString(), r.IsDBNull(9) ? "" : r.GetValue(9).ToString()!, r.IsDBNull(10) ? "" : r.GetValue(10).ToString()!, Convert.ToBoolean(r.GetValue(11)), Convert.ToBoolean(r.GetValue(12)), Convert.ToInt32(r.GetValue(13).ToString()!) == 1, entryType, r.IsDBNull(14) ? "" : r.GetValue(14).ToString()!));
        }
        return list;
    }
}
