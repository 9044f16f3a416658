/*
 * Returns a page of item stock rows for an inquiry form, after checking that the caller has both
 * view and query rights on that form. Each EXPINS item gets a signed quantity from SERNAL_VIEW and
 * an availability figure. Availability is built from sales, opening balances and stock documents,
 * minus two deduction tables. Each item also gets the last date and the count of its movements in
 * the window. Every filter is optional and binds DBNull to switch itself off. Rows are sorted by
 * availability, highest first, then by name, and capped at 200.
 */
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<IReadOnlyList<InventoryInquiryRow>> GetInventoryInquiryPageAsync(string formName, long userNo, long? warehouseNo, DateTime? asOfDate, DateTime? fromDate, long? activityNo, long? categoryNo, string? query, string mode, int? limit, CancellationToken ct)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        await using (var perm = conn.CreateCommand())
        {
            // A formName containing lower-case letters can never equal UPPER(W_NAMEE), so it finds
            // no row and is denied. A zero count throws UnauthorizedAccessException.
            perm.CommandText = "SELECT COUNT(*) FROM PR_USERS P JOIN APP_WINDOW W ON W.WIN_NO=P.WIN_NO AND W.AD_NO=P.AD_NO WHERE P.US_NO=:U AND UPPER(W.W_NAMEE)=:F AND COALESCE(P.W_VIEW,0)=1 AND COALESCE(P.W_QUERY,0)=1";
            perm.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
            perm.Parameters.Add("F", NpgsqlDbType.Text).Value = formName;
            if (Convert.ToInt32(await perm.ExecuteScalarAsync(ct)) == 0) throw new UnauthorizedAccessException("FORM_PERMISSION_DENIED");
        }
        await using var cmd = conn.CreateCommand();
        // S sums QNTY per warehouse, adding rows with NEW_TYPE 2 and subtracting all others, so 10
        // in and 3 out give 7. Groups whose absolute sum is not above R are dropped, so S.QTY
        // reads 0 for them. SIGN of that quantity returns -1, 0 or 1.
        cmd.CommandText = """
SELECT E.EX_NO,E.EX_EXPINSCODE,COALESCE(E.EX_NAMEE,TO_CHAR(E.EX_NO)),E.EX_PURCHPRICE,COALESCE(S.QTY,0),COALESCE(AV.AVAIL,0),SIGN(COALESCE(S.QTY,0))::INT,MAX(M.MOVE_DATE)::date,COUNT(M.MOVE_DATE)::INT,
'{"movement":"حركة","balance":"رصيد","ledger":"بطاقة صنف","period":"دليل حركة"}'::json->:M||' '||COALESCE(E.EX_NAMEE,TO_CHAR(E.EX_NO))
FROM EXPINS E LEFT JOIN LATERAL (
SELECT SV.AGENT_NO W_NO,SV.EX_NO,SV.AGENT_EX_NO,SUM(CASE WHEN COALESCE(SV.NEW_TYPE,0)=2 THEN SV.QNTY ELSE -SV.QNTY END::DECIMAL) QTY
FROM SERNAL_VIEW SV WHERE SV.EX_NO=E.EX_NO AND COALESCE(SV.AGENT_NO,0)=COALESCE(SV.AGENT_EX_NO,0)
AND (COALESCE(SV.N_STYLE,0) IN(0,1) OR SV.N_STYLE IN(2,3) AND COALESCE(SV.SALE_FACTOR,1)=1)
AND (:D IS NULL OR SV.N_STYLE<>3 OR TRUNC(SV.N_DATE) BETWEEN TRUNC(:D) AND TRUNC(:TO))
AND (:D IS NULL OR TRUNC(SV.N_DATE)<TRUNC(:D)) AND (:W IS NULL OR SV.AGENT_NO=:W)
GROUP BY SV.AGENT_NO,SV.EX_NO,SV.AGENT_EX_NO HAVING ABS(SUM(CASE WHEN COALESCE(SV.NEW_TYPE,0)=2 THEN SV.QNTY ELSE -SV.QNTY END::DECIMAL))>:R
)S ON TRUE LEFT JOIN LATERAL (
SELECT X.W_NO,X.EX_NO,X.AGENT_EX_NO,SUM(COALESCE(X.QTY,0)-COALESCE(X.RETQTY,0))-COALESCE((SELECT SUM(COALESCE(B.B_Q,0)-COALESCE(B.RB_Q,0)) FROM BYA3D_INVOUCH_TFASL_NEW B JOIN BYA3D_INVOUCH_NEW BH ON BH.B_NO=B.B_NO WHERE COALESCE(BH.B_DELETE,0)=1 AND COALESCE(BH.BUY_FLAG,0)=0 AND B.EX_NO=X.EX_NO AND COALESCE(B.W_NO,0)=X.W_NO),0)
-COALESCE((SELECT SUM(COALESCE(SZ.SZ_Q,0)) FROM SEZAF SZ WHERE SZ.EX_NO=X.EX_NO AND COALESCE(SZ.W_NO,0)=X.W_NO),0) AVAIL FROM(
SELECT FW.ACT_NO W_NO,T.EX_NO,T.AGENT_EX_NO,SUM(COALESCE(T.QTY,0)) QTY,SUM(COALESCE(T.RETQTY,0)) RETQTY FROM FWATIR_SALE FW JOIN TAFASIL_SALE T ON T.FS_NO=FW.FS_NO WHERE COALESCE(FW.F_DELETE,0)=1
AND (FW.TYPE_OP=1 OR NOT (FW.TYPE_OP IN(3,4) AND COALESCE((SELECT SUM(COALESCE(V.QNTY,0))-SUM(CASE WHEN COALESCE(SERNAL.NEW_TYPE,0)=2 THEN COALESCE(V.QNTY,0) ELSE 0 END) FROM POS_FWATIR_SALE V LEFT JOIN SERNAL ON SERNAL.SERNAL_NO=V.SERNAL_NO WHERE V.FS_NO=T.FS_NO AND NULLIF(BTRIM(V.P),'') IS NULL),0)<>0))
AND (:D3 IS NULL OR FW.FS_DATE<=:D3) AND (:W IS NULL OR FW.ACT_NO=:W) GROUP BY FW.ACT_NO,T.EX_NO,T.AGENT_EX_NO UNION ALL
SELECT F.W_NO,E.EX_NO,E.EX_NO,SUM(COALESCE(E.EX_OPEN,0)) QTY,0 RETQTY FROM FTRAT_BADDA F JOIN EX_OPEN E ON E.FT_NO=F.FT_NO WHERE (:D3 IS NULL OR F.FT_DATE<=:D3)
AND (:W IS NULL OR F.W_NO=:W) GROUP BY F.W_NO,E.EX_NO UNION ALL
SELECT FS_W_NO,T.EX_NO,T.AGENT_EX_NO,SUM(COALESCE(T.QNTY,0)) QTY,SUM(COALESCE(T.BACKED_QNTY,0)) RETQTY FROM FSTOK T WHERE T.TFAHS_NO=2 AND (:D3 IS NULL OR T.FS_DATE<=:D3)
AND (:W IS NULL OR T.FS_W_NO=:W) GROUP BY T.FS_W_NO,T.EX_NO,T.AGENT_EX_NO)X)AV ON TRUE LEFT JOIN SERNAL_VIEW M ON M.EX_NO=E.EX_NO AND M.AGENT_NO=S.W_NO AND (:D IS NULL OR TRUNC(M.N_DATE)>=TRUNC(:D)) AND (:TO IS NULL OR TRUNC(M.N_DATE)<=TRUNC(:TO))
WHERE COALESCE(E.EX_DELETE,0)=0 AND (:C IS NULL OR E.G_NO=:C) AND (:Q IS NULL OR E.EX_EXPINSCODE ILIKE :Q OR E.EX_NAMEE ILIKE :Q OR TO_CHAR(E.EX_NO)=BTRIM(:Q))
GROUP BY E.EX_NO,E.EX_EXPINSCODE,E.EX_NAMEE,E.EX_PURCHPRICE,S.QTY,AV.AVAIL ORDER BY COALESCE(AV.AVAIL,0) DESC,E.EX_NAMEE LIMIT :L
""";
        // A warehouse or category number of zero or below counts as no filter.
        cmd.Parameters.Add("W", NpgsqlDbType.Bigint).Value = warehouseNo is > 0 ? warehouseNo.Value : DBNull.Value;
        cmd.Parameters.Add("D", NpgsqlDbType.Date).Value = fromDate.HasValue ? fromDate.Value.Date : DBNull.Value;
        // TO and D3 both carry asOfDate, while D carries fromDate. The movement date and count are
        // limited to the D..TO range when those are set.
        cmd.Parameters.Add("TO", NpgsqlDbType.Date).Value = asOfDate.HasValue ? asOfDate.Value.Date : DBNull.Value;
        cmd.Parameters.Add("D3", NpgsqlDbType.Date).Value = asOfDate.HasValue ? asOfDate.Value.Date : DBNull.Value;
        cmd.Parameters.Add("C", NpgsqlDbType.Bigint).Value = categoryNo is > 0 ? categoryNo.Value : DBNull.Value;
        // The trimmed query is wrapped in % for ILIKE, so 'ab' matches any code or name containing
        // it, regardless of case.
        cmd.Parameters.Add("Q", NpgsqlDbType.Text).Value = string.IsNullOrWhiteSpace(query) ? DBNull.Value : $"%{query.Trim()}%";
        // Only quantity groups whose absolute sum is above 0.0001 survive, which hides near-zero
        // leftovers.
        cmd.Parameters.Add("R", NpgsqlDbType.Numeric).Value = 0.0001m;
        cmd.Parameters.Add("M", NpgsqlDbType.Text).Value = mode;
        // A null limit or one above 200 gives 200; zero or a negative limit gives 1.
        cmd.Parameters.Add("L", NpgsqlDbType.Integer).Value = Math.Min(200, Math.Max(1, limit ?? 200));
        var rows = new List<InventoryInquiryRow>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // A null last-move date stays null. The item name falls back to the item number as
            // text.
            rows.Add(new InventoryInquiryRow(Convert.ToInt64(r.GetValue(0).ToString()), r.GetString(1), r.GetString(2), ReportMoney(r, 3), Convert.ToDecimal(r.GetValue(4).ToString()), Convert.ToDecimal(r.GetValue(5).ToString()), Convert.ToInt32(r.GetValue(6).ToString()), r.IsDBNull(7) ? null : DateOnly.FromDateTime(r.GetDateTime(7)), Convert.ToInt32(r.GetValue(8).ToString())));
        }
        return rows;
    }
}
