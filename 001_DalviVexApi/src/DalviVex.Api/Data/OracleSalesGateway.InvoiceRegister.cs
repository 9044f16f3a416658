/*
 * Builds the invoice register for one user, either sales (operation types 1–4) or purchases (5–8),
 * after checking the user's permission on the matching form. The user's activity number and
 * manager flag, read first, scope both queries below. The first query loads one row per invoice
 * header, with filters and text search. The second totals each invoice's detail lines. A final
 * pass replaces the header's net, tax, total and quantity with those line totals. Numbers that
 * fail to parse, or that overflow when combined, are reported in the row's DataIssue text instead
 * of throwing.
 */
#nullable enable
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<IReadOnlyList<InvoiceRegisterRow>> GetInvoiceRegisterAsync(long userNo, string direction, string? query, DateTime? from, DateTime? to, int? operationType, long? partyNo, long? selectedUserNo, long? activityNo, CancellationToken ct)
    {
        // Any direction other than "incoming" (case-insensitive) counts as sales; this flag picks
        // both the permission form and the operation-type range.
        var incoming = direction.Equals("incoming", StringComparison.OrdinalIgnoreCase);
        await using var con = new NpgsqlConnection(_connectionString);
        await con.OpenAsync(ct);
        await RequireFormPermissionAsync(con, userNo, incoming ? "kashf_foatir_buy" : "kashf_foatir", "query", ct);
        long activity;
        bool manager;
        await using (var rightsCommand = con.CreateCommand())
        {
            // A missing ACT_NO falls back to activity 1 and a missing MANAGER to non-manager.
            rightsCommand.CommandText = "SELECT COALESCE(ACT_NO,1),COALESCE(MANAGER,0) FROM USERS WHERE US_NO=:U";
            rightsCommand.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
            await using var reader = await rightsCommand.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
            if (!await reader.ReadAsync(ct)) throw new InvalidOperationException("USER_NOT_FOUND");
            activity = Convert.ToInt64(reader.GetValue(0).ToString());
            manager = ReadFlag(reader, 1);
        }
        var rows = new List<InvoiceRegisterRow>();
        string typeList;
        await using (var cmd = con.CreateCommand())
        {
            var types = incoming ? new[] { 5, 6, 7, 8 } : new[] { 1, 2, 3, 4 };
            // Besides null, 9 and 10 are accepted as group codes. Any other value must belong to
            // the chosen direction, so operationType 6 on a sales request throws.
            if (operationType.HasValue && operationType is not (9 or 10) && !types.Contains(operationType.Value)) throw new InvalidOperationException("INVALID_OPERATION_TYPE");
            // 9 and null mean the cash and credit types, and 10 means the two return types. For
            // example, 10 on incoming gives "7,8", and 2 on sales gives "2".
            typeList = operationType switch
            {
                9 => incoming ? "5,6" : "1,2",
                10 => incoming ? "7,8" : "3,4",
                null => incoming ? "5,6" : "1,2",
                _ => operationType.Value.ToString()
            };
            // Rows with F_DELETE null or 1 are kept. Non-managers see only invoices whose activity
            // equals theirs, and a null activity counts as theirs. The upper date bound adds a day
            // so the whole "to" day is included. The search matches invoice number, P_NO, customer
            // name, or any line's item name or barcode.
            cmd.CommandText = "SELECT F.FS_NO,COALESCE(F.P_NO,TO_CHAR(F.FS_NO)),F.FS_DATE,F.TYPE_OP,CASE F.TYPE_OP WHEN 1 THEN 'مبيعات نقدية' WHEN 2 THEN 'مبيعات آجلة' WHEN 3 THEN 'مرتجع مبيعات نقدي' WHEN 4 THEN 'مرتجع مبيعات آجل' WHEN 5 THEN 'مشتريات نقدية' WHEN 6 THEN 'مشتريات آجلة' WHEN 7 THEN 'مرتجع مشتريات نقدي' WHEN 8 THEN 'مرتجع مشتريات آجل' ELSE 'فاتورة' END,F.T_NO,COALESCE(F.CUST_NAME,COALESCE(T.T_NAME,'')),COALESCE(NULLIF(TRIM(F.VATID),''),NULLIF(TRIM(T.ADMIN),'0'),''),'0',COALESCE(F.T_POX,F.F_POX),COALESCE(P.P_NAME,''),COALESCE(F.AMOUNT,0)::text,COALESCE(F.NETTAX,0)::text,(COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0))::text,COALESCE((SELECT LEFT(STRING_AGG(D.IT_NAME,', ' ORDER BY D.M),500) FROM TAFASIL_SALE D WHERE D.FS_NO=F.FS_NO),''),COALESCE(U.U_NAME,U.US_NAME) FROM FWATIR_SALE F LEFT JOIN TYPE_ACCOUNT T ON T.T_NO=F.T_NO LEFT JOIN POX P ON P.P_NO=COALESCE(F.T_POX,F.F_POX) LEFT JOIN USERS U ON U.US_NO=COALESCE(F.US_NO,F.USER_NO) WHERE F.TYPE_OP IN (" + typeList + ") AND COALESCE(F.F_DELETE,1)=1 AND (:M=1 OR COALESCE(F.ACT_NO,:A)=:A) AND (:D1 IS NULL OR F.FS_DATE>=:D1) AND (:D2 IS NULL OR F.FS_DATE<:D2+INTERVAL '1 day') AND (:Q IS NULL OR TO_CHAR(F.FS_NO) LIKE :L OR UPPER(COALESCE(F.P_NO,'')) LIKE :L OR UPPER(COALESCE(F.CUST_NAME,COALESCE(T.T_NAME,''))) LIKE :L OR EXISTS(SELECT 1 FROM TAFASIL_SALE X WHERE X.FS_NO=F.FS_NO AND (UPPER(COALESCE(X.IT_NAME,'')) LIKE :L OR UPPER(COALESCE(X.BARCODE,'')) LIKE :L))) ORDER BY F.FS_NO DESC";
            // The extra filters are spliced in by replacing the exact text " ORDER BY F.FS_NO
            // DESC". If that clause above is edited, the filters silently disappear.
            cmd.CommandText = cmd.CommandText.Replace(" ORDER BY F.FS_NO DESC", " AND (:FA IS NULL OR F.ACT_NO=:FA) AND (:FU IS NULL OR COALESCE(F.US_NO,F.USER_NO)=:FU) AND (:FP IS NULL OR F.T_NO=:FP) ORDER BY F.FS_NO DESC");
            cmd.Parameters.Add("M", NpgsqlDbType.Integer).Value = manager ? 1 : 0;
            cmd.Parameters.Add("A", NpgsqlDbType.Bigint).Value = activity;
            cmd.Parameters.Add("D1", NpgsqlDbType.Timestamp).Value = from.HasValue ? from.Value : DBNull.Value;
            cmd.Parameters.Add("D2", NpgsqlDbType.Timestamp).Value = to.HasValue ? to.Value : DBNull.Value;
            // A blank query sets Q to null, which disables the whole search clause, so L's value
            // then has no effect.
            cmd.Parameters.Add("Q", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(query) ? DBNull.Value : query.Trim();
            cmd.Parameters.Add("L", NpgsqlDbType.Varchar).Value = "%" + query?.Trim().ToUpperInvariant() + "%";
            cmd.Parameters.Add("FA", NpgsqlDbType.Bigint).Value = activityNo.HasValue ? activityNo.Value : DBNull.Value;
            cmd.Parameters.Add("FU", NpgsqlDbType.Bigint).Value = selectedUserNo.HasValue ? selectedUserNo.Value : DBNull.Value;
            cmd.Parameters.Add("FP", NpgsqlDbType.Bigint).Value = partyNo.HasValue ? partyNo.Value : DBNull.Value;
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var invoiceNo = reader.GetInt64(0);
                var issues = new List<string>();
                // Reads must follow the SELECT column order. Column 8 is the literal '0', so
                // quantity stays zero until the line-total pass. Failed numeric reads are
                // collected in issues and become the row's DataIssue.
                rows.Add(new InvoiceRegisterRow(invoiceNo, reader.GetValue(1).ToString()!, reader.GetDateTime(2), Convert.ToInt32(reader.GetValue(3).ToString()), reader.GetValue(4).ToString()!, reader.IsDBNull(5) ? null : Convert.ToInt64(reader.GetValue(5).ToString()), reader.GetValue(6).ToString()!, reader.GetValue(7).ToString()!, InvoiceRegisterNumeric.Read(reader, 8, "الكمية / quantity", issues, money: false), reader.IsDBNull(9) ? null : Convert.ToInt64(reader.GetValue(9).ToString()), reader.GetValue(10).ToString()!, InvoiceRegisterNumeric.Read(reader, 11, "المبلغ / amount", issues), InvoiceRegisterNumeric.Read(reader, 12, "الضريبة / tax", issues), InvoiceRegisterNumeric.Read(reader, 13, "الإجمالي / total", issues), reader.GetValue(14).ToString()!, reader.GetValue(15).ToString()!, InvoiceRegisterNumeric.Issue(issues, invoiceNo)));
            }
        }
        // Holds line totals per invoice number, filled by the second query and used by the merge
        // loop below.
        var adjacentValues = new Dictionary<long, (decimal? Sales, decimal? Tax, decimal? Discount, decimal? Quantity)>();
        await using (var cmd = con.CreateCommand())
        {
            // Only lines with IT_NO are summed. SALE is COST_BEFOR×TOTAL, and VAT applies each
            // line's TEXPERCENT. DISCOUNT takes the header value once through MAX. QUANTITY sums
            // absolute TOTAL, so return lines add positively. There is no text search here, so
            // invoices missing from rows may appear and are ignored later.
            cmd.CommandText = "SELECT F.FS_NO,\n       SUM(COALESCE(T.COST_BEFOR,0)*COALESCE(T.TOTAL,0))::text SALE,\n       SUM(COALESCE(T.COST_BEFOR,0)*COALESCE(T.TOTAL,0)*(COALESCE(T.TEXPERCENT,0)/100.0))::text VAT,\n       MAX(COALESCE(F.DISCOUNT,0))::text DISCOUNT,\n       SUM(ABS(COALESCE(T.TOTAL,0)))::text QUANTITY\n  FROM FWATIR_SALE F JOIN TAFASIL_SALE T ON T.FS_NO=F.FS_NO\n WHERE F.TYPE_OP IN (" + typeList + ") AND COALESCE(F.F_DELETE,1)=1 AND T.IT_NO IS NOT NULL\n   AND (:M=1 OR COALESCE(F.ACT_NO,:A)=:A)\n   AND (:D1 IS NULL OR F.FS_DATE>=:D1)\n   AND (:D2 IS NULL OR F.FS_DATE<:D2+INTERVAL '1 day')\n   AND (:FA IS NULL OR F.ACT_NO=:FA)\n   AND (:FU IS NULL OR COALESCE(F.US_NO,F.USER_NO)=:FU)\n   AND (:FP IS NULL OR F.T_NO=:FP)\n GROUP BY F.FS_NO";
            cmd.Parameters.Add("M", NpgsqlDbType.Integer).Value = manager ? 1 : 0;
            cmd.Parameters.Add("A", NpgsqlDbType.Bigint).Value = activity;
            // Unlike the first query, both bounds are cut to midnight before binding.
            cmd.Parameters.Add("D1", NpgsqlDbType.Timestamp).Value = from.HasValue ? from.Value.Date : DBNull.Value;
            cmd.Parameters.Add("D2", NpgsqlDbType.Timestamp).Value = to.HasValue ? to.Value.Date : DBNull.Value;
            cmd.Parameters.Add("FA", NpgsqlDbType.Bigint).Value = activityNo.HasValue ? activityNo.Value : DBNull.Value;
            cmd.Parameters.Add("FU", NpgsqlDbType.Bigint).Value = selectedUserNo.HasValue ? selectedUserNo.Value : DBNull.Value;
            cmd.Parameters.Add("FP", NpgsqlDbType.Bigint).Value = partyNo.HasValue ? partyNo.Value : DBNull.Value;
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var invoiceNo = reader.GetInt64(0);
                var issues = new List<string>();
                var sales = InvoiceRegisterNumeric.Read(reader, 1, "المبلغ / amount", issues);
                var tax = InvoiceRegisterNumeric.Read(reader, 2, "الضريبة / tax", issues);
                var discount = InvoiceRegisterNumeric.Read(reader, 3, "الخصم / discount", issues);
                var quantity = InvoiceRegisterNumeric.Read(reader, 4, "الكمية / quantity", issues, money: false);
                adjacentValues[invoiceNo] = (sales, tax, discount, quantity);
                if (issues.Count > 0)
                {
                    // Issues are appended to the first row with this invoice number, joined by
                    // newlines, with empty parts dropped.
                    var outputIndex = rows.FindIndex(row => row.InvoiceNo == invoiceNo);
                    if (outputIndex >= 0) rows[outputIndex] = rows[outputIndex] with { DataIssue = string.Join("\n", new[] { rows[outputIndex].DataIssue, InvoiceRegisterNumeric.Issue(issues, invoiceNo) }.Where(x => !string.IsNullOrEmpty(x))) };
                }
            }
        }
        // Rows with no line totals, meaning no detail lines that have IT_NO, keep the header
        // amounts from the first query.
        for (var index = 0; index < rows.Count; index++)
        {
            if (!adjacentValues.TryGetValue(rows[index].InvoiceNo, out var adjacent)) continue;
            decimal? net = null, total = null;
            try
            {
                // Net needs both sales and discount, and total also needs tax. For example, sales
                // 100, discount 10 and tax 13.5 give net 90 and total 103.5.
                if (adjacent.Sales.HasValue && adjacent.Discount.HasValue)
                {
                    net = adjacent.Sales.Value - adjacent.Discount.Value;
                    if (adjacent.Tax.HasValue)
                        total = net.Value + adjacent.Tax.Value;
                }
            }
            catch (OverflowException)
            {
                // Decimal arithmetic throws OverflowException when the result is out of range. Net
                // and total are left null, and the row is flagged with a total issue.
                net = null;
                total = null;
                var issue = InvoiceRegisterNumeric.Issue(new List<string> { "الإجمالي / total" }, rows[index].InvoiceNo);
                rows[index] = rows[index] with { DataIssue = string.Join("\n", new[] { rows[index].DataIssue, issue }.Where(x => !string.IsNullOrEmpty(x))) };
            }
            // This uses the updated row, so a DataIssue added in the catch block is kept. A null
            // tax or quantity from parsing replaces the header value.
            rows[index] = rows[index] with { NetAmount = net, TaxAmount = adjacent.Tax, TotalAmount = total, TotalQuantity = adjacent.Quantity };
        }
        return rows;
    }
}
