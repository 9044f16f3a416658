/*
 * Answers stock inquiry screens for one warehouse, using the sale header and detail tables as the
 * ledger. The method first checks the form name and the user's query right, then reads the user's
 * activity and manager flag and settles the warehouse and date window. It then runs one of four
 * SQL shapes: an expiry listing, a ranked sales list, a stagnant or activity report, or a general
 * stock list shared by the remaining forms. Current stock is rebuilt as the last confirmed count
 * plus every signed movement after it. The first three shapes hand their command to
 * ReadInquiryRows, while the general list maps its own fourteen columns.
 */
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;
using System.Data;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Returns at most one page of rows for the requested form. The optional filters (activity,
    /// category, free text) are passed as parameters, and each SQL branch skips a filter whose
    /// parameter is NULL.
    /// </summary>
    public async Task<IReadOnlyList<InventoryInquiryRow>> GetInventoryInquiryAsync(long userNo, string formName, long? warehouseNo, long? activityNo, long? categoryNo, string? query, DateTime? fromDate, DateTime? asOfDate, string? mode, int? limit, CancellationToken ct)
    {
        // The name is lowercased so that matching ignores case. The general list later compares
        // this lowercased value inside SQL against 'had_order' and 'item_no_quantity'.
        formName = formName.ToLowerInvariant();
        // 'gard' and 'search_items' have no branch of their own. They fall through to the general
        // stock list with no form-specific filter, as do 'had_order' and 'item_no_quantity', which
        // get extra SQL conditions there.
        var supportedForms = new HashSet<string> { "gard", "item_no_quantity", "had_order", "expire_items", "search_items", "test_item", "report_makhzone" };
        // The name is rejected before any connection is opened.
        if (!supportedForms.Contains(formName)) throw new InvalidOperationException("UNSUPPORTED_INVENTORY_INQUIRY");
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(ct);
        // The user's 'query' right on this form is checked on the open connection before any
        // inventory data is read.
        await RequireFormPermissionAsync(connection, userNo, formName, "query", ct);
        // These defaults apply when the user has no USERS row: activity 1 and not a manager. In
        // every branch, items whose ACT_NO is null still pass the activity filter through
        // COALESCE(I.ACT_NO,:UA).
        long userActivity = 1; bool manager = false;
        await using (var userCommand = connection.CreateCommand())
        {
            userCommand.CommandText = "SELECT COALESCE(ACT_NO,1),COALESCE(MANAGER,0) FROM USERS WHERE US_NO=:U";
            userCommand.Parameters.Add("U",NpgsqlDbType.Bigint).Value=userNo;
            await using var userReader = await userCommand.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow,ct);
            // Values go through their text form so any numeric column type converts. Only a
            // MANAGER value of exactly 1 grants the manager view of all activities.
            if (await userReader.ReadAsync(ct)) { userActivity=Convert.ToInt64(userReader.GetValue(0).ToString()); manager=Convert.ToInt32(userReader.GetValue(1).ToString())==1; }
        }
        // A warehouse number of 0 is treated the same as a missing one.
        long warehouse = warehouseNo ?? 0;
        if (warehouse == 0)
        {
            await using var warehouseCommand = connection.CreateCommand();
            // The default is the lowest P_NO whose MASTAR is 1 or null. When no such row exists
            // the aggregate yields 0, so the scalar is never null and the warehouse stays 0.
            warehouseCommand.CommandText = "SELECT COALESCE(MIN(P_NO),0) FROM POX WHERE COALESCE(MASTAR,1)=1";
            warehouse = Convert.ToInt64((await warehouseCommand.ExecuteScalarAsync(ct))?.ToString());
        }
        // The time is stripped and the Kind is set to Unspecified, so Npgsql accepts the value for
        // a timestamp-without-time-zone parameter.
        var date = DateTime.SpecifyKind((asOfDate ?? DateTime.Today).Date, DateTimeKind.Unspecified);
        // Without a start date the window opens on the first day of the as-of month. For example,
        // an as-of day of the 18th gives a start on the 1st of the same month.
        var start = DateTime.SpecifyKind((fromDate ?? new DateTime(date.Year,date.Month,1)).Date, DateTimeKind.Unspecified);
        if (formName == "expire_items")
        {
            await using var command = connection.CreateCommand();
            // This is the signed stock change for warehouse :P. Lines of types 5, 6, 3, 4, 9 and
            // 11 add quantity when :P is the destination (T_POX). Lines of types 7, 8, 1, 2, 9 and
            // 10 subtract it when :P is the source (F_POX). Type 9 is counted in both directions,
            // so a type-9 line moving 4 out of :P yields -4 and one moving 4 into :P yields +4.
            var qty = "SUM(CASE WHEN F.TYPE_OP IN(5,6) AND F.T_POX=:P THEN COALESCE(D.TOTAL,0) WHEN F.TYPE_OP IN(7,8) AND F.F_POX=:P THEN -COALESCE(D.TOTAL,0) WHEN F.TYPE_OP IN(1,2) AND F.F_POX=:P THEN -COALESCE(D.TOTAL,0) WHEN F.TYPE_OP IN(3,4) AND F.T_POX=:P THEN COALESCE(D.TOTAL,0) WHEN F.TYPE_OP IN(9,11) AND F.T_POX=:P THEN COALESCE(D.TOTAL,0) WHEN F.TYPE_OP IN(9,10) AND F.F_POX=:P THEN -COALESCE(D.TOTAL,0) ELSE 0 END)";
            // Rows are grouped per item and expiry date, so each expiry batch gets its own
            // quantity. The value column multiplies that quantity by the item cost. The status
            // label compares the expiry date with today's date on the server, not with asOfDate.
            command.CommandText = $"""
                SELECT I.IT_NO,COALESCE(I.CODE_NO,TO_CHAR(I.IT_NO)),COALESCE(I.IT_NAME,''),COALESCE(T.TA_NAME,''),{qty},COALESCE(I.T_COST,0),{qty}*COALESCE(I.T_COST,0),COALESCE(I.HAD_ORDER,0),D.EXP_DATE,CASE WHEN D.EXP_DATE<TRUNC(CURRENT_TIMESTAMP) THEN 'منتهي' ELSE 'قريب الانتهاء' END
                FROM FWATIR_SALE F JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO JOIN ITEMS I ON I.IT_NO=D.IT_NO LEFT JOIN TASNIF T ON T.TA_NO=I.TA_NO
                WHERE COALESCE(F.F_DELETE,1)=1 AND D.EXP_DATE BETWEEN :D1 AND :D2 AND (:C IS NULL OR I.TA_NO=:C) AND (:Q IS NULL OR UPPER(I.IT_NAME) LIKE :L OR UPPER(COALESCE(I.CODE_NO,'')) LIKE :L) AND (:M=1 OR COALESCE(I.ACT_NO,:UA)=:UA) AND (:A IS NULL OR I.ACT_NO=:A)
                GROUP BY I.IT_NO,I.CODE_NO,I.IT_NAME,T.TA_NAME,I.T_COST,I.HAD_ORDER,D.EXP_DATE ORDER BY D.EXP_DATE,I.IT_NAME
                """;
            command.Parameters.Add("D1",NpgsqlDbType.Timestamp).Value=start;
            // Without an end date the window reaches a month past today, so items about to expire are listed too.
            command.Parameters.Add("D2",NpgsqlDbType.Timestamp).Value=asOfDate is null?date.AddMonths(1):date;
            command.Parameters.Add("P",NpgsqlDbType.Bigint).Value=warehouse;
            command.Parameters.Add("M",NpgsqlDbType.Integer).Value=manager?1:0;
            command.Parameters.Add("UA",NpgsqlDbType.Bigint).Value=userActivity;
            command.Parameters.Add("A",NpgsqlDbType.Bigint).Value=activityNo is null?DBNull.Value:activityNo;
            command.Parameters.Add("C",NpgsqlDbType.Bigint).Value=categoryNo is null?DBNull.Value:categoryNo;
            // :Q is NULL for blank text, which makes the whole text condition true. :L is still
            // built, and with a null query it becomes "%%". Only whether :Q is null matters here,
            // so the text does not need trimming.
            command.Parameters.Add("Q",NpgsqlDbType.Varchar).Value=string.IsNullOrWhiteSpace(query)?DBNull.Value:query;
            command.Parameters.Add("L",NpgsqlDbType.Varchar).Value="%" + query?.Trim().ToUpperInvariant() + "%";
            return await ReadInquiryRows(command, ct);
        }
        // Ranks items by quantity on type 1 and 2 lines dated inside the window. The SQL does not
        // use :P, so lines from every warehouse are counted.
        if (formName == "test_item")
        {
            await using var command = connection.CreateCommand();
            // "least" in any letter case gives ascending order. Any other mode, including null,
            // gives descending. Only one of these two fixed keywords is spliced into the SQL; the
            // raw mode text never is.
            var order = string.Equals(mode, "least", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
            command.CommandText = $"""
                SELECT I.IT_NO,COALESCE(I.CODE_NO,TO_CHAR(I.IT_NO)),COALESCE(I.IT_NAME,''),COALESCE(T.TA_NAME,''),SUM(COALESCE(D.TOTAL,0)),COALESCE(I.T_COST,0),SUM(COALESCE(D.TOTAL,0))*COALESCE(I.T_COST,0),COALESCE(I.HAD_ORDER,0),MAX(F.FS_DATE),'مبيعات الفترة'
                FROM FWATIR_SALE F JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO JOIN ITEMS I ON I.IT_NO=D.IT_NO LEFT JOIN TASNIF T ON T.TA_NO=I.TA_NO
                WHERE F.TYPE_OP IN(1,2) AND COALESCE(F.F_DELETE,1)=1 AND TRUNC(F.FS_DATE) BETWEEN :D1 AND :D2 AND (:C IS NULL OR I.TA_NO=:C) AND (:M=1 OR COALESCE(I.ACT_NO,:UA)=:UA) AND (:A IS NULL OR I.ACT_NO=:A)
                GROUP BY I.IT_NO,I.CODE_NO,I.IT_NAME,T.TA_NAME,I.T_COST,I.HAD_ORDER ORDER BY SUM(COALESCE(D.TOTAL,0)) {order} LIMIT :N
                """;
            command.Parameters.Add("D1",NpgsqlDbType.Timestamp).Value=start;
            command.Parameters.Add("D2",NpgsqlDbType.Timestamp).Value=date;
            command.Parameters.Add("M",NpgsqlDbType.Integer).Value=manager?1:0;
            command.Parameters.Add("UA",NpgsqlDbType.Bigint).Value=userActivity;
            command.Parameters.Add("A",NpgsqlDbType.Bigint).Value=activityNo is null?DBNull.Value:activityNo;
            command.Parameters.Add("C",NpgsqlDbType.Bigint).Value=categoryNo is null?DBNull.Value:categoryNo;
            // The limit defaults to 20 and is clamped to the range 1 to 500, so 0 becomes 1 and
            // 900 becomes 500.
            command.Parameters.Add("N",NpgsqlDbType.Integer).Value=Math.Clamp(limit ?? 20,1,500);
            return await ReadInquiryRows(command, ct);
        }
        if (formName == "report_makhzone")
        {
            // The mode defaults to "stagnant". "stagnant" keeps items with nonzero stock and no
            // qualifying movement in the window. Every other mode keeps only items that have one.
            var reportMode = (mode ?? "stagnant").ToLowerInvariant();
            var stagnant = reportMode == "stagnant";
            var salesReport = reportMode == "sales_report";
            // Unknown modes sort by item name and take the default note.
            var order = reportMode switch { "least_active" => "ABS(COALESCE(S.SOLD,0)) ASC", "most_active" => "ABS(COALESCE(S.SOLD,0)) DESC", "last_sale" => "S.LAST_DATE DESC NULLS LAST", "sales_report" => "I.IT_NAME", _ => "I.IT_NAME" };
            // "sales_report" shows net figures, meaning type 1 and 2 lines minus type 3 and 4
            // lines. Other modes show type 1 and 2 lines only. Values use the per-line COST_BEFOR
            // times quantity.
            var soldValue = salesReport ? "COALESCE(S.NET_SOLD,0)" : "COALESCE(S.SOLD,0)";
            var saleValue = salesReport ? "COALESCE(S.NET_VALUE,0)" : "COALESCE(S.SALE_VALUE,0)";
            // "last_sale" reports whole days from the truncated last sale date to :D2. An item
            // with only type 3 or 4 lines in the window passes the join but has a null LAST_DATE,
            // so it gets the fixed no-sales label.
            var note = reportMode switch { "last_sale" => "CASE WHEN S.LAST_DATE IS NULL THEN 'بدون مبيعات' ELSE TO_CHAR(EXTRACT(DAY FROM :D2-TRUNC(S.LAST_DATE)))||' يوم ركود' END", "sales_report" => "'صافي حركة مبيعات ومرتجعات'", "stagnant" => "'راكد خلال الفترة'", _ => "'مبيعات الفترة'" };
            await using var command = connection.CreateCommand();
            // LAST_COUNT picks the highest-numbered type 0 document with RASID_OK=1 for this
            // warehouse up to :D2, or 0 when none exists. Its RASID_BOOK lines give the opening
            // quantity, and only movements with a higher FS_NO are added to it. The result
            // therefore depends on FS_NO growing over time. CURRENT_STOCK drops items whose
            // rebuilt quantity is exactly zero, including items that are in deficit being kept.
            command.CommandText = $"""
                WITH LAST_COUNT AS (
                  SELECT COALESCE(MAX(FS_NO),0) FS_NO FROM FWATIR_SALE
                   WHERE TYPE_OP=0 AND RASID_OK=1 AND COALESCE(F_DELETE,1)=1 AND T_POX=:P AND TRUNC(FS_DATE)<=:D2
                ), STOCK_MOVEMENT AS (
                  SELECT D.IT_NO,
                    SUM(CASE WHEN F.TYPE_OP IN(5,6) AND F.T_POX=:P THEN COALESCE(D.TOTAL,0)
                             WHEN F.TYPE_OP IN(7,8) AND F.F_POX=:P THEN -COALESCE(D.TOTAL,0)
                             WHEN F.TYPE_OP IN(1,2) AND F.F_POX=:P THEN -COALESCE(D.TOTAL,0)
                             WHEN F.TYPE_OP IN(3,4) AND F.T_POX=:P THEN COALESCE(D.TOTAL,0)
                             WHEN F.TYPE_OP IN(9,11) AND F.T_POX=:P THEN COALESCE(D.TOTAL,0)
                             WHEN F.TYPE_OP IN(9,10) AND F.F_POX=:P THEN -COALESCE(D.TOTAL,0) ELSE 0 END) QTY
                    FROM FWATIR_SALE F JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO CROSS JOIN LAST_COUNT L
                   WHERE COALESCE(F.F_DELETE,1)=1 AND F.FS_NO>L.FS_NO AND TRUNC(F.FS_DATE)<=:D2
                   GROUP BY D.IT_NO
                ), STOCK_OPENING AS (
                  SELECT D.IT_NO,SUM(COALESCE(D.RASID_BOOK,0)) QTY
                    FROM TAFASIL_SALE D CROSS JOIN LAST_COUNT L WHERE D.FS_NO=L.FS_NO GROUP BY D.IT_NO
                ), CURRENT_STOCK AS (
                  SELECT I.IT_NO,COALESCE(O.QTY,0)+COALESCE(M.QTY,0) QTY
                    FROM ITEMS I LEFT JOIN STOCK_OPENING O ON O.IT_NO=I.IT_NO LEFT JOIN STOCK_MOVEMENT M ON M.IT_NO=I.IT_NO
                   WHERE COALESCE(O.QTY,0)+COALESCE(M.QTY,0)<>0
                )
                SELECT I.IT_NO,COALESCE(I.CODE_NO,TO_CHAR(I.IT_NO)),COALESCE(I.IT_NAME,''),COALESCE(T.TA_NAME,''),{soldValue},COALESCE(I.T_COST,0),{saleValue},COALESCE(I.HAD_ORDER,0),S.LAST_DATE,{note}
                FROM CURRENT_STOCK CS JOIN ITEMS I ON I.IT_NO=CS.IT_NO LEFT JOIN TASNIF T ON T.TA_NO=I.TA_NO LEFT JOIN (
                  SELECT D.IT_NO,
                    SUM(CASE WHEN F.TYPE_OP IN(1,2) THEN COALESCE(D.TOTAL,0) ELSE 0 END) SOLD,
                    SUM(CASE WHEN F.TYPE_OP IN(1,2) THEN COALESCE(D.TOTAL,0) ELSE -COALESCE(D.TOTAL,0) END) NET_SOLD,
                    SUM(CASE WHEN F.TYPE_OP IN(1,2) THEN COALESCE(D.COST_BEFOR,0)*COALESCE(D.TOTAL,0) ELSE 0 END) SALE_VALUE,
                    SUM(CASE WHEN F.TYPE_OP IN(1,2) THEN COALESCE(D.COST_BEFOR,0)*COALESCE(D.TOTAL,0) ELSE -COALESCE(D.COST_BEFOR,0)*COALESCE(D.TOTAL,0) END) NET_VALUE,
                    MAX(CASE WHEN F.TYPE_OP IN(1,2) THEN F.FS_DATE END) LAST_DATE
                  FROM FWATIR_SALE F JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO
                  WHERE F.TYPE_OP IN(1,2,3,4) AND COALESCE(F.F_DELETE,1)=1 AND TRUNC(F.FS_DATE) BETWEEN :D1 AND :D2
                    AND ((F.TYPE_OP IN(1,2) AND F.F_POX=:P) OR (F.TYPE_OP IN(3,4) AND F.T_POX=:P)) GROUP BY D.IT_NO) S ON S.IT_NO=I.IT_NO
                WHERE (:C IS NULL OR I.TA_NO=:C) AND (:M=1 OR COALESCE(I.ACT_NO,:UA)=:UA) AND (:A IS NULL OR I.ACT_NO=:A)
                  AND (:Q IS NULL OR UPPER(COALESCE(I.IT_NAME,'')) LIKE :L OR UPPER(COALESCE(I.CODE_NO,'')) LIKE :L)
                  AND ({(stagnant ? "S.IT_NO IS NULL" : "S.IT_NO IS NOT NULL")}) ORDER BY {order} LIMIT :N
                """;
            command.Parameters.Add("D1",NpgsqlDbType.Timestamp).Value=start;
            command.Parameters.Add("D2",NpgsqlDbType.Timestamp).Value=date;
            command.Parameters.Add("P",NpgsqlDbType.Bigint).Value=warehouse;
            command.Parameters.Add("M",NpgsqlDbType.Integer).Value=manager?1:0;
            command.Parameters.Add("UA",NpgsqlDbType.Bigint).Value=userActivity;
            command.Parameters.Add("A",NpgsqlDbType.Bigint).Value=activityNo is null?DBNull.Value:activityNo;
            command.Parameters.Add("C",NpgsqlDbType.Bigint).Value=categoryNo is null?DBNull.Value:categoryNo;
            command.Parameters.Add("Q",NpgsqlDbType.Varchar).Value=string.IsNullOrWhiteSpace(query)?DBNull.Value:query;
            command.Parameters.Add("L",NpgsqlDbType.Varchar).Value="%" + query?.Trim().ToUpperInvariant() + "%";
            // The limit defaults to 500 and is clamped to the range 1 to 1000.
            command.Parameters.Add("N",NpgsqlDbType.Integer).Value=Math.Clamp(limit ?? 500,1,1000);
            return await ReadInquiryRows(command, ct);
        }
        // This is the general list for 'gard', 'search_items', 'had_order' and 'item_no_quantity'.
        // It rebuilds stock the same way, with :D as the cutoff; fromDate does not apply here. The
        // sale value uses PRICE_1 from the item's barcode row, preferring a pack size of 1 (or
        // null), then the smallest pack, then the barcode text. It falls back to I.LOW and then to
        // 0. The window totals and count are computed before LIMIT 1000, so they cover every
        // matching item even when only 1000 rows come back.
        await using var stockCommand = connection.CreateCommand();
        stockCommand.CommandText = """
            WITH LAST_COUNT AS (
              SELECT COALESCE(MAX(FS_NO),0) FS_NO FROM FWATIR_SALE
               WHERE TYPE_OP=0 AND RASID_OK=1 AND COALESCE(F_DELETE,1)=1 AND T_POX=:P AND TRUNC(FS_DATE)<=:D
            ), MOVEMENT AS (
              SELECT D.IT_NO,
                SUM(CASE WHEN F.TYPE_OP IN(5,6) AND F.T_POX=:P THEN COALESCE(D.TOTAL,0)
                         WHEN F.TYPE_OP IN(7,8) AND F.F_POX=:P THEN -COALESCE(D.TOTAL,0)
                         WHEN F.TYPE_OP IN(1,2) AND F.F_POX=:P THEN -COALESCE(D.TOTAL,0)
                         WHEN F.TYPE_OP IN(3,4) AND F.T_POX=:P THEN COALESCE(D.TOTAL,0)
                         WHEN F.TYPE_OP IN(9,11) AND F.T_POX=:P THEN COALESCE(D.TOTAL,0)
                         WHEN F.TYPE_OP IN(9,10) AND F.F_POX=:P THEN -COALESCE(D.TOTAL,0) ELSE 0 END) QTY,
                MAX(F.FS_DATE) LAST_DATE
                FROM FWATIR_SALE F JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO CROSS JOIN LAST_COUNT L
               WHERE COALESCE(F.F_DELETE,1)=1 AND F.FS_NO>L.FS_NO AND TRUNC(F.FS_DATE)<=:D
               GROUP BY D.IT_NO
            ), OPENING AS (
              SELECT D.IT_NO,SUM(COALESCE(D.RASID_BOOK,0)) QTY FROM TAFASIL_SALE D CROSS JOIN LAST_COUNT L WHERE D.FS_NO=L.FS_NO GROUP BY D.IT_NO
            )
            SELECT Q.*,SUM(Q.STOCK_VALUE) OVER() TOTAL_COST_VALUE,
              SUM(Q.SALE_VALUE) OVER() TOTAL_SALE_VALUE,COUNT(*) OVER() TOTAL_ITEMS
            FROM (
            SELECT I.IT_NO,COALESCE(I.CODE_NO,TO_CHAR(I.IT_NO)),COALESCE(I.IT_NAME,'') ITEM_NAME,COALESCE(T.TA_NAME,''),
              COALESCE(O.QTY,0)+COALESCE(M.QTY,0) QTY,COALESCE(I.T_COST,0),
              (COALESCE(O.QTY,0)+COALESCE(M.QTY,0))*COALESCE(I.T_COST,0) STOCK_VALUE,COALESCE(I.HAD_ORDER,0),M.LAST_DATE,
              CASE WHEN COALESCE(O.QTY,0)+COALESCE(M.QTY,0)<=0 THEN 'نافد' WHEN COALESCE(I.HAD_ORDER,0)>0 AND COALESCE(O.QTY,0)+COALESCE(M.QTY,0)<=COALESCE(I.HAD_ORDER,0) THEN 'حد الطلب' ELSE 'متوفر' END STATUS,
              (COALESCE(O.QTY,0)+COALESCE(M.QTY,0))*COALESCE(
                (SELECT B.PRICE_1 FROM BAR_ITEMS B WHERE B.IT_NO=I.IT_NO
                 ORDER BY CASE WHEN COALESCE(B.TOTAL,1)=1 THEN 0 ELSE 1 END,
                          COALESCE(B.TOTAL,1),B.BAR_NO LIMIT 1),I.LOW,0) SALE_VALUE
            FROM ITEMS I LEFT JOIN TASNIF T ON T.TA_NO=I.TA_NO LEFT JOIN OPENING O ON O.IT_NO=I.IT_NO LEFT JOIN MOVEMENT M ON M.IT_NO=I.IT_NO
            WHERE (:CAT IS NULL OR I.TA_NO=:CAT) AND (:MANAGER=1 OR COALESCE(I.ACT_NO,:USERACT)=:USERACT) AND (:ACT IS NULL OR I.ACT_NO=:ACT)
              AND (:Q IS NULL OR UPPER(COALESCE(I.IT_NAME,'')) LIKE :LIKEQ OR UPPER(COALESCE(I.CODE_NO,'')) LIKE :LIKEQ OR TO_CHAR(I.IT_NO) LIKE :LIKEQ)
              AND (:FORM<>'had_order' OR (COALESCE(I.HAD_ORDER,0)>0 AND COALESCE(O.QTY,0)+COALESCE(M.QTY,0)<=COALESCE(I.HAD_ORDER,0)))
              AND (:FORM<>'item_no_quantity' OR COALESCE(O.QTY,0)+COALESCE(M.QTY,0)<=0)
            ) Q ORDER BY Q.ITEM_NAME LIMIT 1000
            """;
        stockCommand.Parameters.Add("P",NpgsqlDbType.Bigint).Value=warehouse;
        stockCommand.Parameters.Add("D",NpgsqlDbType.Timestamp).Value=date;
        stockCommand.Parameters.Add("MANAGER",NpgsqlDbType.Integer).Value=manager?1:0;
        stockCommand.Parameters.Add("USERACT",NpgsqlDbType.Bigint).Value=userActivity;
        stockCommand.Parameters.Add("ACT",NpgsqlDbType.Bigint).Value=activityNo is null?DBNull.Value:activityNo;
        stockCommand.Parameters.Add("CAT",NpgsqlDbType.Bigint).Value=categoryNo is null?DBNull.Value:categoryNo;
        // Unlike the other branches, the text is trimmed here. Besides name and code, the search
        // also matches the item number as text.
        stockCommand.Parameters.Add("Q",NpgsqlDbType.Varchar).Value=string.IsNullOrWhiteSpace(query)?DBNull.Value:query.Trim();
        stockCommand.Parameters.Add("LIKEQ",NpgsqlDbType.Varchar).Value="%" + query?.Trim().ToUpperInvariant() + "%";
        // 'had_order' keeps items with a positive reorder level whose stock is at or below it.
        // 'item_no_quantity' keeps items with stock of zero or less.
        stockCommand.Parameters.Add("FORM",NpgsqlDbType.Varchar).Value=formName;
        var rows = new List<InventoryInquiryRow>();
        await using var reader = await stockCommand.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) rows.Add(new(Convert.ToInt64(reader.GetValue(0).ToString()),reader.GetValue(1).ToString()??string.Empty,reader.GetValue(2).ToString()??string.Empty,reader.GetValue(3).ToString()??string.Empty,Convert.ToDecimal(reader.GetValue(4).ToString()),Convert.ToDecimal(reader.GetValue(5).ToString()),Convert.ToDecimal(reader.GetValue(6).ToString()),Convert.ToDecimal(reader.GetValue(7).ToString()),reader.IsDBNull(8)?null:Convert.ToDateTime(reader.GetValue(8)),reader.GetValue(9).ToString()??string.Empty,Convert.ToDecimal(reader.GetValue(10).ToString()),Convert.ToDecimal(reader.GetValue(11).ToString()),Convert.ToDecimal(reader.GetValue(12).ToString()),Convert.ToInt64(reader.GetValue(13).ToString())));
        return rows;
    }
}
