/*
 * Builds a purchase document of type 5 or 6 for a return, giving each line's remaining quantity.
 * One connection runs the steps in order: permission check, the user's F_POX lookup, then header
 * and line queries keyed by purchaseNo. Returns null when the header is missing, deleted, or has
 * another F_POX.
 */
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<ReturnablePurchase?> GetReturnablePurchaseAsync(long userNo, long purchaseNo, CancellationToken ct)
    {
        await using var c = new NpgsqlConnection(_connectionString);
        await c.OpenAsync(ct);
        await RequireFormPermissionAsync(c, userNo, "fwatir_out", "query", ct);
        long pox;
        await using (var q = c.CreateCommand())
        {
            q.CommandText = "SELECT COALESCE(F_POX,0) FROM USERS WHERE US_NO=:U";
            q.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
            // With no user row the scalar is null, and Convert.ToInt64 of a null string yields 0,
            // the same as a null F_POX.
            pox = Convert.ToInt64((await q.ExecuteScalarAsync(ct))?.ToString());
        }

        long posNo, supplierNo, safeNo;
        string? number, supplierName;
        DateTime date;
        int type;
        await using (var h = c.CreateCommand())
        {
            // The T_POX filter limits the lookup to the user's F_POX; an F_DELETE of null or 1
            // counts as live.
            h.CommandText = """
                SELECT F.FS_NO,COALESCE(F.P_NO,TO_CHAR(F.FS_NO)),F.FS_DATE,F.TYPE_OP,F.T_NO,COALESCE(F.CUST_NAME,T.T_NAME),F.T_POX,COALESCE(F.ACT_NO,1)
                FROM FWATIR_SALE F LEFT JOIN TYPE_ACCOUNT T ON T.T_NO=F.T_NO
                WHERE F.FS_NO=:F AND F.TYPE_OP IN(5,6) AND F.T_POX=:P AND COALESCE(F.F_DELETE,1)=1
                """;
            h.Parameters.Add("F", NpgsqlDbType.Bigint).Value = purchaseNo;
            h.Parameters.Add("P", NpgsqlDbType.Bigint).Value = pox;
            await using var rh = await h.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
            // No header row ends the method before the line query runs.
            if (!await rh.ReadAsync(ct)) return null;
            // Columns are read by position: posNo is T_POX (index 6) and safeNo is ACT_NO (index
            // 7, default 1), so reordering the SELECT shifts them.
            posNo = Convert.ToInt64(rh.GetValue(6).ToString());
            number = rh.GetValue(1).ToString();
            date = rh.GetDateTime(2);
            type = Convert.ToInt32(rh.GetValue(3).ToString());
            supplierNo = Convert.ToInt64(rh.GetValue(4).ToString());
            supplierName = rh.GetValue(5).ToString();
            safeNo = Convert.ToInt64(rh.GetValue(7).ToString());
        }

        var lines = new List<ReturnablePurchaseLine>();
        await using var d = c.CreateCommand();
        // The unit factor is TOTAL/ADAD, or 1 when ADAD is 0 or null; for example, TOTAL 24 and
        // ADAD 2 give 12. Returned sums ADAD from live type 7 or 8 documents whose REF_BACK is
        // this purchase, matched on item and on barcode, with null barcodes treated as '-'.
        d.CommandText = """
            SELECT D.IT_NO,COALESCE(D.BARCODE,TO_CHAR(D.IT_NO)),COALESCE(D.IT_NAME,''),CASE WHEN COALESCE(D.ADAD,0)=0 THEN 1 ELSE D.TOTAL/D.ADAD END,COALESCE(D.ADAD,0),
            COALESCE((SELECT SUM(RD.ADAD) FROM FWATIR_SALE RF JOIN TAFASIL_SALE RD ON RD.FS_NO=RF.FS_NO WHERE RF.TYPE_OP IN(7,8) AND RF.REF_BACK::text=CAST(:F AS text) AND COALESCE(RF.F_DELETE,1)=1 AND RD.IT_NO=D.IT_NO AND COALESCE(RD.BARCODE,'-')=COALESCE(D.BARCODE,'-')),0),
            COALESCE(D.COST_BEFOR_ADAD,D.COST_BEFOR*(CASE WHEN COALESCE(D.ADAD,0)=0 THEN 1 ELSE D.TOTAL/D.ADAD END)),COALESCE(D.TEXPERCENT,0),D.EXP_DATE
            FROM TAFASIL_SALE D WHERE D.FS_NO=:F ORDER BY D.M
            """;
        d.Parameters.Add("F", NpgsqlDbType.Bigint).Value = purchaseNo;
        await using var rd = await d.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct))
        {
            var quantity = Convert.ToDecimal(rd.GetValue(4).ToString());
            var returned = Convert.ToDecimal(rd.GetValue(5).ToString());
            // Remaining is quantity minus returned, so 10 bought and 3 returned leaves 7.
            lines.Add(new ReturnablePurchaseLine(Convert.ToInt64(rd.GetValue(0).ToString()),rd.GetValue(1).ToString(),rd.GetValue(2).ToString(),Convert.ToDecimal(rd.GetValue(3).ToString()),quantity,returned,quantity-returned,Convert.ToDecimal(rd.GetValue(6).ToString()),Convert.ToDecimal(rd.GetValue(7).ToString()),rd.IsDBNull(8)?null:rd.GetDateTime(8)));
        }
        return new ReturnablePurchase(purchaseNo,number,date,type,supplierNo,supplierName,posNo,lines,safeNo);
    }
}
