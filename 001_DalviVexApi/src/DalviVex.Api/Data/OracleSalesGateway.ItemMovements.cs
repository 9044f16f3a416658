/*
 * Builds one item's movement history for one warehouse over a date range, starting from a computed
 * opening balance. A single connection runs a permission check, then a scalar opening-balance
 * query, then a reader over the period's detail rows. Rows arrive in date and document order, so a
 * running balance carries forward from the opening figure, with count rows resetting it.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

using NpgsqlConnection = Npgsql.NpgsqlConnection;
using NpgsqlCommand    = Npgsql.NpgsqlCommand;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Returns the opening-balance row first, then one row per matching detail line; each row's
    /// running value is the balance after that line.
    /// </summary>
    public async Task<IReadOnlyList<ItemMovementRow>> GetItemMovementsAsync(long userNo, long itemNo, long warehouseNo, DateTime from, DateTime to, CancellationToken ct)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        /* =================================================
           Module permission: حركة صنف × query
           ================================================= */
        await RequireFormPermissionAsync(conn, userNo, "items_type", "query", ct);

        // رصيد ما قبل الفترة
        decimal openingBalance;
        await using (var openingCommand = conn.CreateCommand())
        {
            // Starts from the highest-numbered confirmed TYPE_OP 0 document before the start date,
            // at this warehouse, that contains the item, and takes its RASID_BOOK. It then adds
            // the signed totals of higher-numbered documents dated before the start. If no such
            // document exists, LAST_COUNT yields 0 and all earlier documents are summed from zero.
            openingCommand.CommandText = """
WITH LAST_COUNT AS (
  SELECT COALESCE(MAX(FS_NO),0) FS_NO FROM FWATIR_SALE
   WHERE TYPE_OP=0 AND RASID_OK=1 AND COALESCE(F_DELETE,1)=1 AND T_POX=:P AND TRUNC(FS_DATE)<:D1
     AND EXISTS(SELECT 1 FROM TAFASIL_SALE CD WHERE CD.FS_NO=FWATIR_SALE.FS_NO AND CD.IT_NO=:I)
)
SELECT COALESCE((SELECT SUM(COALESCE(D.RASID_BOOK,0)) FROM TAFASIL_SALE D CROSS JOIN LAST_COUNT L WHERE D.FS_NO=L.FS_NO AND D.IT_NO=:I),0)
 + COALESCE((SELECT SUM(CASE WHEN F.TYPE_OP IN(5,6,3,4) AND F.T_POX=:P THEN COALESCE(D.TOTAL,0)
                        WHEN F.TYPE_OP IN(7,8,1,2) AND F.F_POX=:P THEN -COALESCE(D.TOTAL,0)
                        WHEN F.TYPE_OP IN(9,11) AND F.T_POX=:P THEN COALESCE(D.TOTAL,0)
                        WHEN F.TYPE_OP IN(9,10) AND F.F_POX=:P THEN -COALESCE(D.TOTAL,0) ELSE 0 END)
          FROM FWATIR_SALE F JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO CROSS JOIN LAST_COUNT L
         WHERE D.IT_NO=:I AND COALESCE(F.F_DELETE,1)=1 AND F.FS_NO>L.FS_NO AND TRUNC(F.FS_DATE)<:D1),0)
FROM DUAL
""";
            openingCommand.Parameters.Add("P", NpgsqlDbType.Bigint).Value = warehouseNo;
            // Dates are bound as midnight and compared with TRUNC(FS_DATE), so the range covers
            // whole days.
            openingCommand.Parameters.Add("D1", NpgsqlDbType.Timestamp).Value = from.Date;
            openingCommand.Parameters.Add("I", NpgsqlDbType.Bigint).Value = itemNo;
            var openingRaw = await openingCommand.ExecuteScalarAsync(ct);
            openingBalance = Convert.ToDecimal(openingRaw?.ToString());
        }

        // A TYPE_OP 9 line counts positive when T_POX is this warehouse and negative when F_POX
        // is. TYPE_OP 0 lines return the book balance rather than a change, and unconfirmed ones
        // are filtered out. D.M orders lines within a document.
        const string movementSql = """
SELECT F.FS_NO,F.FS_DATE,F.TYPE_OP,
 CASE F.TYPE_OP
   WHEN 1 THEN 'مبيعات نقدية' WHEN 2 THEN 'مبيعات آجلة'
   WHEN 3 THEN 'مرتجع نقدي' WHEN 4 THEN 'مرتجع آجل'
   WHEN 5 THEN 'مشتريات' WHEN 6 THEN 'مشتريات'
   WHEN 7 THEN 'مرتجع مشتريات' WHEN 8 THEN 'مرتجع مشتريات'
   WHEN 9 THEN 'تحويل مخزني' WHEN 10 THEN 'أمر صرف مخزني'
   WHEN 11 THEN 'أمر توريد مخزني' WHEN 0 THEN 'رصيد جرد'
   ELSE 'حركة' END OPERATION_NAME,
 CASE WHEN F.TYPE_OP IN(5,6,3,4) AND F.T_POX=:P THEN COALESCE(D.TOTAL,0)
      WHEN F.TYPE_OP IN(7,8,1,2) AND F.F_POX=:P THEN -COALESCE(D.TOTAL,0)
      WHEN F.TYPE_OP IN(9,11) AND F.T_POX=:P THEN COALESCE(D.TOTAL,0)
      WHEN F.TYPE_OP IN(9,10) AND F.F_POX=:P THEN -COALESCE(D.TOTAL,0)
      WHEN F.TYPE_OP=0 THEN COALESCE(D.RASID_BOOK,0) ELSE 0 END QUANTITY,
 COALESCE(D.COST_BEFOR,0),COALESCE(D.T_COST,0),
 CASE WHEN F.TYPE_OP=9 THEN CASE WHEN F.F_POX=:P THEN F.T_POX ELSE F.F_POX END ELSE NULL END,
 CASE WHEN F.TYPE_OP IN(1,2,3,4,5,6,7,8) THEN
   COALESCE((SELECT MAX(NULLIF(TRIM(T.T_NAME),'')) FROM TYPE_ACCOUNT T
              WHERE T.T_NO=F.T_NO
                AND T.TYPE_NO=CASE WHEN F.TYPE_OP IN(1,2,3,4) THEN 3 ELSE 2 END),
            NULLIF(NULLIF(TRIM(F.CUST_NAME),''),'عميل نقدي'))
   ELSE NULL END PARTY_NAME,
 0 RUNNING
FROM FWATIR_SALE F JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO
WHERE D.IT_NO=:I AND COALESCE(F.F_DELETE,1)=1 AND NOT(F.TYPE_OP=0 AND COALESCE(F.RASID_OK,0)=0) AND (F.T_POX=:P OR F.F_POX=:P) AND TRUNC(F.FS_DATE) BETWEEN :D1 AND :D2 ORDER BY F.FS_DATE,F.FS_NO,D.M
""";

        await using var movementCommand = conn.CreateCommand();
        movementCommand.CommandText = movementSql;
        movementCommand.Parameters.Add("P", NpgsqlDbType.Bigint).Value = warehouseNo;
        movementCommand.Parameters.Add("I", NpgsqlDbType.Bigint).Value = itemNo;
        movementCommand.Parameters.Add("D1", NpgsqlDbType.Timestamp).Value = from.Date;
        movementCommand.Parameters.Add("D2", NpgsqlDbType.Timestamp).Value = to.Date;

        // Synthetic first row: document 0, dated the day before the start, TYPE_OP -1, zero
        // quantity and costs, carrying the opening balance.
        var items = new List<ItemMovementRow> { new(0, from.Date.AddDays(-1), -1, "رصيد ما قبل الفترة", 0m, 0m, 0m, null,null, openingBalance) };
        var running = openingBalance;
        await using var reader = await movementCommand.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var typeOp = Convert.ToInt32(reader.GetValue(2).ToString());
            var qty = Convert.ToDecimal(reader.GetValue(4).ToString());
            // A count row replaces the balance, and its quantity becomes the adjustment. For
            // example, a running balance of 40 and a count of 35 give a quantity of -5 and a
            // running balance of 35.
            if (typeOp == 0) { var old = running; running = qty; qty = running - old; }
            else running += qty;
            // Columns are read by position, so this must match the SELECT order; columns 7 and 8
            // may be NULL.
            items.Add(new ItemMovementRow(Convert.ToInt64(reader.GetValue(0).ToString()), Convert.ToDateTime(reader.GetValue(1)), typeOp, reader.GetValue(3).ToString(), qty, Convert.ToDecimal(reader.GetValue(5).ToString()), Convert.ToDecimal(reader.GetValue(6).ToString()), reader.IsDBNull(7) ? null : Convert.ToInt64(reader.GetValue(7).ToString()), reader.IsDBNull(8) ? null : reader.GetString(8), running));
        }
        // Never empty, because the opening row is always present.
        return items;
    }
}
