/*
 * Builds a read-only stock-movement report for one warehouse over a date range from sale document
 * headers and their lines. GetWarehouseFlowAsync validates its filters, checks form permission and
 * the caller's warehouse scope on one connection, then runs one main query whose CASE expressions
 * decide each line's direction, conversion factor and value. The returned rows are grouped per
 * item in memory into incoming and outgoing totals plus Arabic insight sentences.
 * TransferInquiryScopeAsync reads the same user scope pair on a connection the caller has already
 * opened.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

/// <summary>
/// Stock flow is reporting-only: canonical FWATIR_SALE.TYPE_OP documents and T_POX/F_POX
/// determine direction. The gateway opens no transaction and performs no inventory write.
/// </summary>
public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<WarehouseFlowReport> GetWarehouseFlowAsync(
        long userNo,
        long warehouseNo,
        DateTime from,
        DateTime to,
        string direction,
        string source,
        string query,
        CancellationToken ct)
    {
        // Lowercasing makes direction and source case-insensitive, and the lowered direction is
        // also what gets bound to :DIR and echoed in the report.
        direction = direction.ToLowerInvariant();
        source = source.ToLowerInvariant();
        if (direction is not ("incoming" or "outgoing" or "both"))
            throw new InvalidOperationException("INVALID_FLOW_DIRECTION");
        if (source is not ("all" or "sales" or "purchases" or "transfers"
                or "returns" or "stock_orders" or "adjustments"))
        {
            throw new InvalidOperationException("INVALID_FLOW_SOURCE");
        }
        // A single-day range is allowed because only a reversed range is rejected, and times of
        // day are ignored.
        if (warehouseNo <= 0 || to.Date < from.Date)
            throw new InvalidOperationException("INVALID_FLOW_PERIOD");

        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // The permission check runs before any warehouse or movement data is read.
        await RequireFormPermissionAsync(cn, userNo, "wared_to_store", "query", ct);

        long ownWarehouse;
        bool all;
        await using (var u = cn.CreateCommand())
        {
            // F_POX is the user's own warehouse; a MANAGER or STATE_JARD flag of 1 collapses to 1,
            // which lifts the own-warehouse restriction below.
            u.CommandText = "SELECT COALESCE(F_POX,0),CASE WHEN COALESCE(MANAGER,0)=1 OR COALESCE(STATE_JARD,0)=1 THEN 1 ELSE 0 END FROM USERS WHERE US_NO=:U";
            u.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
            await using var r = await u.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
            if (!await r.ReadAsync(ct)) throw new InvalidOperationException("USER_NOT_FOUND");
            ownWarehouse = Convert.ToInt64(r.GetValue(0).ToString());
            all = Convert.ToInt32(r.GetValue(1).ToString()) == 1;
        }
        if (!all && warehouseNo != ownWarehouse)
            throw new UnauthorizedAccessException("WAREHOUSE_PERMISSION_REQUIRED");

        string warehouseName;
        await using (var u = cn.CreateCommand())
        {
            u.CommandText = "SELECT COALESCE(P_NAME,TO_CHAR(P_NO)) FROM POX WHERE P_NO=:P";
            u.Parameters.Add("P", NpgsqlDbType.Bigint).Value = warehouseNo;
            var dr = await u.ExecuteScalarAsync(ct);
            // ExecuteScalar yields null when no POX row matches, which becomes
            // WAREHOUSE_NOT_FOUND; a matched row without a name falls back to its number as text.
            warehouseName = dr?.ToString() ?? throw new InvalidOperationException("WAREHOUSE_NOT_FOUND");
        }

        // The "all" source accepts every TYPE_OP from 0 to 11, while "purchases" also excludes
        // documents that have a BOXIN value.
        var typeFilter = source switch
        {
            "sales" => "F.TYPE_OP IN(1,2)",
            "purchases" => "F.TYPE_OP IN(5,6) AND F.BOXIN IS NULL",
            "returns" => "F.TYPE_OP IN(3,4,7,8)",
            "stock_orders" => "F.TYPE_OP IN(10,11)",
            "adjustments" => "F.TYPE_OP=0",
            "transfers" => "F.TYPE_OP=9",
            _ => "F.TYPE_OP BETWEEN 0 AND 11",
        };
        // The query is split on spaces, deduplicated case-insensitively and capped at 8 terms, so
        // "ab  Cd AB" yields two terms bound as %AB% and %CD%. Each term must match somewhere in
        // the combined name, barcode, code and item-number text.
        var terms = (query ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToArray();
        var textFilter = string.Concat(terms.Select((_, i) =>
            $" AND UPPER(COALESCE(D.IT_NAME,'')||' '||COALESCE(D.BARCODE,'')||' '||COALESCE(I.CODE_NO,'')||' '||TO_CHAR(D.IT_NO)) LIKE :Q{i}"));
        // A line is incoming when the warehouse is the receiving side T_POX for types 3–6, 9 or
        // 11, or for type 0 with a non-negative TOTAL; every other selected line is outgoing. A
        // transfer from P to another warehouse is therefore outgoing, and a negative adjustment is
        // outgoing.
        const string FlowDirection = "CASE WHEN (F.TYPE_OP IN(3,4,5,6,11) AND F.T_POX=:P) OR (F.TYPE_OP=9 AND F.T_POX=:P) OR (F.TYPE_OP=0 AND F.T_POX=:P AND COALESCE(D.TOTAL,0)>=0) THEN 'incoming' ELSE 'outgoing' END";
        // The factor is base units per document unit. For example, ADAD=3 and TOTAL=-12 give 4,
        // while ADAD=0 falls back to the barcode's TOTAL, or to 1 when that is zero or missing.
        const string FactorLine = "CASE WHEN COALESCE(D.ADAD,0)=0 THEN COALESCE(NULLIF(B.TOTAL,0),1) ELSE ABS(COALESCE(D.TOTAL,0)/D.ADAD) END";
        // The unit value depends on the type code. NULLIF turns stored zeros into fallbacks: for
        // type 5, COST_BEFOR_ADAD=0, COST_BEFOR=2.5 and a factor of 4 give 10, and column 15
        // multiplies that by ABS(ADAD).
        var unitLine = @"CASE
  WHEN F.TYPE_OP IN(5,6) THEN
    COALESCE(NULLIF(D.COST_BEFOR_ADAD,0),COALESCE(NULLIF(D.COST_BEFOR,0)*({FACTOR}),COALESCE(I.T_COST,0)*({FACTOR})))
  WHEN F.TYPE_OP IN(1,2,3,4) THEN
    COALESCE(NULLIF(D.TXT,0),COALESCE(NULLIF(D.COST_BEFOR_ADAD,0),COALESCE(D.COST_BEFOR,0)*({FACTOR})))
  WHEN F.TYPE_OP IN(7,8) THEN COALESCE(D.T_COST,COALESCE(I.T_COST,0))*({FACTOR})
  ELSE COALESCE(D.T_COST,COALESCE(I.T_COST,0))*({FACTOR})
END".Replace("{FACTOR}", "CASE WHEN COALESCE(D.ADAD,0)=0 THEN COALESCE(NULLIF(B.TOTAL,0),1) ELSE ABS(COALESCE(D.TOTAL,0)/D.ADAD) END");
        // The WHERE clause ties each type to the warehouse side that matters: T_POX for types 0,
        // 3–6 and 11, F_POX for 1, 2, 7, 8 and 10, and either side for 9. Rows whose F_DELETE is
        // null count as kept, dates compare by whole days inclusive, and at most 10000 lines come
        // back, so every total below covers only those.
        var sql = $@"
  SELECT F.FS_NO,F.FS_DATE,F.TYPE_OP,
         CASE F.TYPE_OP
           WHEN 0 THEN 'تسوية جرد' WHEN 1 THEN 'مبيعات نقدية'
           WHEN 2 THEN 'مبيعات آجلة' WHEN 3 THEN 'مرتجع مبيعات نقدي'
           WHEN 4 THEN 'مرتجع مبيعات آجل' WHEN 5 THEN 'مشتريات نقدية'
           WHEN 6 THEN 'مشتريات آجلة' WHEN 7 THEN 'مرتجع مشتريات نقدي'
           WHEN 8 THEN 'مرتجع مشتريات آجل' WHEN 9 THEN 'تحويل مخزني'
           WHEN 10 THEN 'أمر صرف مخزني' WHEN 11 THEN 'أمر توريد مخزني'
           ELSE 'حركة' END,
         {FlowDirection} FLOW_DIR,D.IT_NO,COALESCE(D.BARCODE,TO_CHAR(D.IT_NO)),COALESCE(D.IT_NAME,COALESCE(I.IT_NAME,'')),
         COALESCE(A.AL_NAME,COALESCE(B.UNITS,'وحدة')),COALESCE(D.ADAD,0),ABS(COALESCE(D.TOTAL,0)),
         {FactorLine},
         COALESCE(D.T_COST,COALESCE(I.T_COST,0)),ABS(COALESCE(D.TOTAL,0))*COALESCE(D.T_COST,COALESCE(I.T_COST,0)),
         {unitLine},
         ABS(COALESCE(D.ADAD,0))*({unitLine}),
         CASE WHEN F.TYPE_OP=9 THEN CASE WHEN F.F_POX=:P THEN F.T_POX ELSE F.F_POX END END OTHER_P,
         CASE WHEN F.TYPE_OP=9 THEN COALESCE(OP.P_NAME,'') ELSE '' END OTHER_NAME,
         F.T_NO,COALESCE(F.CUST_NAME,COALESCE(T.T_NAME,'')),COALESCE(U.U_NAME,U.US_NAME)
    FROM FWATIR_SALE F JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO
    LEFT JOIN ITEMS I ON I.IT_NO=D.IT_NO LEFT JOIN BAR_ITEMS B ON B.IT_NO=D.IT_NO AND B.BAR_NO=D.BARCODE
    LEFT JOIN ALWAHDA A ON TO_CHAR(A.AL_NO)=B.UNITS LEFT JOIN TYPE_ACCOUNT T ON T.T_NO=F.T_NO
    LEFT JOIN USERS U ON U.US_NO=COALESCE(F.US_NO,F.USER_NO)
    LEFT JOIN POX OP ON OP.P_NO=CASE WHEN F.TYPE_OP=9 THEN CASE WHEN F.F_POX=:P THEN F.T_POX ELSE F.F_POX END END
   WHERE COALESCE(F.F_DELETE,1)=1 AND TRUNC(F.FS_DATE) BETWEEN TRUNC(:D1) AND TRUNC(:D2)
     AND ((F.TYPE_OP IN(3,4,5,6,11) AND F.T_POX=:P) OR (F.TYPE_OP IN(1,2,7,8,10) AND F.F_POX=:P) OR (F.TYPE_OP=9 AND (F.T_POX=:P OR F.F_POX=:P)) OR (F.TYPE_OP=0 AND F.T_POX=:P))
     AND ({typeFilter}) AND (:DIR='both' OR {FlowDirection}=:DIR) {textFilter}
   ORDER BY F.FS_DATE DESC,F.FS_NO DESC,COALESCE(D.M,0) LIMIT 10000";

        var rows = new List<WarehouseFlowRow>();
        await using (var u = cn.CreateCommand())
        {
            u.CommandText = sql;
            u.Parameters.Add("P", NpgsqlDbType.Bigint).Value = warehouseNo;
            // Only the date parts are bound, matching the TRUNC comparison in the query.
            u.Parameters.Add("D1", NpgsqlDbType.Timestamp).Value = from.Date;
            u.Parameters.Add("D2", NpgsqlDbType.Timestamp).Value = to.Date;
            u.Parameters.Add("DIR", NpgsqlDbType.Varchar).Value = direction;
            // Parameter names Q0..Qn line up with the :Q{i} placeholders generated for textFilter.
            for (var i = 0; i < terms.Length; i++)
                u.Parameters.Add($"Q{i}", NpgsqlDbType.Varchar).Value = "%" + terms[i].ToUpperInvariant() + "%";
            await using var r = await u.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // The columns are passed in a different order from the SELECT list: the warehouse
                // number and name come from this method, and the other-warehouse number and name
                // (16, 17) precede the item columns 5–8. Columns 16 and 18 may be null.
                rows.Add(new WarehouseFlowRow(Convert.ToInt64(r.GetValue(0).ToString()),
                    r.GetDateTime(1), Convert.ToInt32(r.GetValue(2).ToString()),
                    r.GetValue(3).ToString()!, r.GetValue(4).ToString()!,
                    warehouseNo, warehouseName,
                    r.IsDBNull(16) ? null : Convert.ToInt64(r.GetValue(16).ToString()), r.GetValue(17).ToString(),
                    Convert.ToInt64(r.GetValue(5).ToString()), r.GetValue(6).ToString()!, r.GetValue(7).ToString()!,
                    r.GetValue(8).ToString()!, Convert.ToDecimal(r.GetValue(9).ToString()),
                    Convert.ToDecimal(r.GetValue(10).ToString()), Convert.ToDecimal(r.GetValue(11).ToString()),
                    Convert.ToDecimal(r.GetValue(12).ToString()), Convert.ToDecimal(r.GetValue(13).ToString()),
                    Convert.ToDecimal(r.GetValue(14).ToString()), Convert.ToDecimal(r.GetValue(15).ToString()),
                    r.IsDBNull(18) ? null : Convert.ToInt64(r.GetValue(18).ToString()), r.GetValue(19).ToString()!,
                    r.GetValue(20).ToString()!));
            }
        }

        // Grouping keys on number, barcode and name together, so one item sold under two barcodes
        // yields two summaries. Items are ordered by total movement, largest first.
        var items = rows.GroupBy(x => new { x.ItemNo, x.Barcode, x.ItemName })
            .Select(g =>
            {
                var inQty = g.Where(x => x.Direction == "incoming").Sum(x => x.BaseQuantity);
                var outQty = g.Where(x => x.Direction == "outgoing").Sum(x => x.BaseQuantity);
                var inValue = g.Where(x => x.Direction == "incoming").Sum(x => x.DocumentValue);
                var outValue = g.Where(x => x.Direction == "outgoing").Sum(x => x.DocumentValue);
                // The last value is outgoing as a percentage of incoming, for example 2 out of 8
                // gives 25.00. With no incoming quantity it becomes 100 if anything went out,
                // otherwise 0.
                return new WarehouseFlowItemSummary(g.Key.ItemNo, g.Key.Barcode, g.Key.ItemName,
                    inQty, outQty, inQty - outQty, inValue, outValue,
                    inQty == 0m ? outQty > 0m ? 100m : 0m : Math.Round(outQty / inQty * 100m, 2));
            })
            .OrderByDescending(x => x.IncomingQuantity + x.OutgoingQuantity).ToList();
        // Report totals are sums of the item summaries, so they cover the same limited row set.
        var totalIn = items.Sum(x => x.IncomingQuantity);
        var totalOut = items.Sum(x => x.OutgoingQuantity);
        var incomingCost = items.Sum(x => x.IncomingCost);
        var outgoingCost = items.Sum(x => x.OutgoingCost);
        var insights = new List<string>();
        if (items.Count == 0)
            insights.Add("لا توجد حركات مطابقة للفترة والفلاتر المحددة.");
        else
        {
            // On ties, First picks whichever item came earlier in the movement-ordered list,
            // because OrderByDescending keeps the existing order of equal keys.
            var topIncoming = items.OrderByDescending(x => x.IncomingQuantity).First();
            var topOutgoing = items.OrderByDescending(x => x.OutgoingQuantity).First();
            insights.Add($"أعلى صنف وارد: {topIncoming.ItemName} بكمية {topIncoming.IncomingQuantity:N2}.");
            insights.Add($"أعلى صنف منصرف: {topOutgoing.ItemName} بكمية {topOutgoing.OutgoingQuantity:N2}.");
            // Items received but never issued in the period, up to five, are listed with the
            // highest incoming cost first.
            var stalled = items.Where(x => x.IncomingQuantity > 0 && x.OutgoingQuantity == 0)
                .OrderByDescending(x => x.IncomingCost).Take(5).Select(x => x.ItemName).ToArray();
            if (stalled.Length > 0)
                insights.Add("وارد بدون صرف خلال الفترة ويحتاج متابعة: " + string.Join("، ", stalled) + ".");
            // Items with a negative net quantity, up to five, are listed with the most negative
            // net first.
            var depleted = items.Where(x => x.NetQuantity < 0).OrderBy(x => x.NetQuantity).Take(5)
                .Select(x => x.ItemName).ToArray();
            if (depleted.Length > 0)
                insights.Add("صافي صرف أعلى من الوارد: " + string.Join("، ", depleted) + "؛ راجع حد الطلب والتوريد.");
            // The ratio is skipped when nothing came in, which avoids dividing by zero; 150 out
            // against 200 in reads 75.0%.
            if (totalIn > 0)
                insights.Add($"معدل دوران الكمية خلال الفترة {totalOut / totalIn * 100m:N1}% من الوارد.");
        }
        return new WarehouseFlowReport(from.Date, to.Date, warehouseNo, warehouseName, direction,
            totalIn, totalOut, totalIn - totalOut, incomingCost, outgoingCost, rows, items, insights);
    }

    /// <summary>
    /// Returns the user's own warehouse and whether a manager or STATE_JARD flag allows every
    /// warehouse, using the same rule as the inline check in GetWarehouseFlowAsync. A missing user
    /// throws ACTIVE_USER_NOT_FOUND.
    /// </summary>
    private static async Task<(long WarehouseNo, bool AllWarehouses)> TransferInquiryScopeAsync(
        NpgsqlConnection cn,
        long userNo,
        CancellationToken ct)
    {
        await using var c = cn.CreateCommand();
        c.CommandText = "SELECT COALESCE(F_POX,0),CASE WHEN COALESCE(MANAGER,0)=1 OR COALESCE(STATE_JARD,0)=1 THEN 1 ELSE 0 END FROM USERS WHERE US_NO=:U";
        c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
        await using var r = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
        if (!await r.ReadAsync(ct))
            throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
        return (Convert.ToInt64(r.GetValue(0).ToString()), Convert.ToInt32(r.GetValue(1).ToString()) == 1);
    }
}
