/*
 * Builds a line-item register of sales or purchase invoices. It opens a PostgreSQL connection,
 * checks the caller's form permission, then reads the caller's activity and manager flag. With
 * those it runs one joined query over invoice headers and their detail lines, narrowed by optional
 * filters. The user lookup must finish before the main query, because its activity number and
 * manager flag decide which invoices are in scope. Each detail row becomes an
 * InvoiceRegisterDetailRow whose numeric columns are parsed through InvoiceRegisterNumeric, which
 * also collects per-row parse issues.
 */
using Npgsql;
using DalviVex.Api.Contracts;
using DalviVex.Api.Services;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<IReadOnlyList<InvoiceRegisterDetailRow>> GetInvoiceRegisterDetailsAsync(long userNo, string direction, string? query, DateTime? from, DateTime? to, int? operationType, long? partyNo, long? selectedUserNo, long? activityNo, CancellationToken ct)
    {
        // Any direction other than "incoming" (case-insensitive), including an unknown word, is
        // treated as sales.
        var incoming = direction.Equals("incoming", StringComparison.OrdinalIgnoreCase);
        await using var conn = new NpgsqlConnection(_connectionString); await conn.OpenAsync(ct);
        // The form name depends on direction, so sales and purchase registers are gated
        // separately; the check is awaited before any data is read.
        await RequireFormPermissionAsync(conn, userNo, incoming ? "kashf_foatir_buy" : "kashf_foatir", "query", ct);
        long actNo; bool manager;
        // A missing user row throws USER_NOT_FOUND, and a null activity defaults to 1. The
        // activity number is parsed from its text form.
        await using (var user = conn.CreateCommand()) { user.CommandText = "SELECT COALESCE(ACT_NO,1),COALESCE(MANAGER,0) FROM USERS WHERE US_NO=:U"; user.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = userNo; await using var r = await user.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct); if (!await r.ReadAsync(ct)) throw new InvalidOperationException("USER_NOT_FOUND"); actNo = Convert.ToInt64(r.GetValue(0).ToString()); manager = ReadFlag(r, 1); }
        // Sales use operation types 1 to 4 and purchases use 5 to 8.
        var types = incoming ? new[] { 5, 6, 7, 8 } : new[] { 1, 2, 3, 4 };
        // 9 and 10 are group codes accepted in both directions; any other value outside the
        // direction's set throws.
        if (operationType.HasValue && operationType is not (9 or 10) && !types.Contains(operationType.Value)) throw new InvalidOperationException("INVALID_OPERATION_TYPE");
        // Example: incoming with 10 gives "7,8", outgoing with 9 gives "1,2", and 3 stays "3". No
        // type falls back to the direction's first pair, so omitting the type never lists all four
        // types. The text is concatenated into the IN clause rather than bound as a parameter.
        var typeText = operationType switch { 9 => incoming ? "5,6" : "1,2", 10 => incoming ? "7,8" : "3,4", { } value => value.ToString(), _ => incoming ? "5,6" : "1,2" };
        // Derived columns: amount = unit price × quantity, tax = amount × rate/100, total = amount
        // × (1 + rate/100), profit = (price − cost) × quantity. For example, price 10, quantity 3
        // and rate 15 give amount 30, tax 4.5 and total 34.5. Managers (:M=1) see every activity;
        // other users see rows whose activity equals theirs or is null.
        await using var cmd = conn.CreateCommand(); cmd.CommandText = @"SELECT F.FS_NO,COALESCE(F.P_NO,TO_CHAR(F.FS_NO)),F.FS_DATE,F.TYPE_OP,
       CASE F.TYPE_OP WHEN 1 THEN 'مبيعات نقدية' WHEN 2 THEN 'مبيعات آجلة' WHEN 3 THEN 'مرتجع مبيعات نقدي' WHEN 4 THEN 'مرتجع مبيعات آجل' WHEN 5 THEN 'مشتريات نقدية' WHEN 6 THEN 'مشتريات آجلة' WHEN 7 THEN 'مرتجع مشتريات نقدي' WHEN 8 THEN 'مرتجع مشتريات آجل' ELSE 'فاتورة' END,
       F.T_NO,COALESCE(F.CUST_NAME,COALESCE(A.T_NAME,'')),COALESCE(T.BARCODE,TO_CHAR(T.IT_NO)),COALESCE(T.IT_NAME,''),
       COALESCE(T.TOTAL,0)::text,COALESCE(T.COST_BEFOR,0)::text,(COALESCE(T.COST_BEFOR,0)*COALESCE(T.TOTAL,0))::text,COALESCE(T.T_COST,0)::text,(COALESCE(T.T_COST,0)*COALESCE(T.TOTAL,0))::text,COALESCE(T.TEXPERCENT,0)::text,
       (COALESCE(T.COST_BEFOR,0)*COALESCE(T.TOTAL,0)*(COALESCE(T.TEXPERCENT,0)/100.0))::text,
       (COALESCE(T.COST_BEFOR,0)*COALESCE(T.TOTAL,0)*(1+COALESCE(T.TEXPERCENT,0)/100.0))::text,
       ((COALESCE(T.COST_BEFOR,0)-COALESCE(T.T_COST,0))*COALESCE(T.TOTAL,0))::text,COALESCE(U.U_NAME,U.US_NAME)
  FROM FWATIR_SALE F JOIN TAFASIL_SALE T ON T.FS_NO=F.FS_NO
  LEFT JOIN TYPE_ACCOUNT A ON A.T_NO=F.T_NO LEFT JOIN USERS U ON U.US_NO=COALESCE(F.US_NO,F.USER_NO)
 WHERE F.TYPE_OP IN (" + typeText + @") AND COALESCE(F.F_DELETE,1)=1 AND T.IT_NO IS NOT NULL
   AND (:M=1 OR COALESCE(F.ACT_NO,:A)=:A) AND (:D1 IS NULL OR F.FS_DATE>=:D1) AND (:D2 IS NULL OR F.FS_DATE<:D2+INTERVAL '1 day')
   AND (:FA IS NULL OR F.ACT_NO=:FA) AND (:FU IS NULL OR COALESCE(F.US_NO,F.USER_NO)=:FU) AND (:FP IS NULL OR F.T_NO=:FP)
   AND (:Q IS NULL OR TO_CHAR(F.FS_NO) LIKE :L OR UPPER(COALESCE(F.P_NO,'')) LIKE :L OR UPPER(COALESCE(F.CUST_NAME,COALESCE(A.T_NAME,''))) LIKE :L OR UPPER(COALESCE(T.IT_NAME,'')) LIKE :L OR UPPER(COALESCE(T.BARCODE,'')) LIKE :L)
 ORDER BY F.FS_NO DESC,T.M";
        cmd.Parameters.Add("M", NpgsqlTypes.NpgsqlDbType.Integer).Value = manager ? 1 : 0; cmd.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = actNo;
        cmd.Parameters.Add("D1", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = from is { } d1 ? d1.Date : DBNull.Value;
        // Only the date part is kept. The query adds one day and uses a strict less-than, so every
        // time within the to day is included.
        cmd.Parameters.Add("D2", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = to is { } d2 ? d2.Date : DBNull.Value;
        cmd.Parameters.Add("FA", NpgsqlTypes.NpgsqlDbType.Bigint).Value = activityNo is null ? DBNull.Value : activityNo.Value;
        cmd.Parameters.Add("FU", NpgsqlTypes.NpgsqlDbType.Bigint).Value = selectedUserNo is null ? DBNull.Value : selectedUserNo.Value;
        cmd.Parameters.Add("FP", NpgsqlTypes.NpgsqlDbType.Bigint).Value = partyNo is null ? DBNull.Value : partyNo.Value;
        // Q only switches the search on, while matching uses L, the trimmed, upper-cased text
        // wrapped in wildcards. A blank query therefore skips the search entirely.
        cmd.Parameters.Add("Q", NpgsqlTypes.NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(query) ? DBNull.Value : query.Trim(); cmd.Parameters.Add("L", NpgsqlTypes.NpgsqlDbType.Varchar).Value = $"%{query?.Trim().ToUpperInvariant()}%";
        var rows = new List<InvoiceRegisterDetailRow>(); await using var reader = await cmd.ExecuteReaderAsync(ct);
        // Each row gets its own issues list, filled while its numeric columns are read. The list
        // and the invoice number are then passed to InvoiceRegisterNumeric.Issue for the row's
        // last field. A null party number becomes null.
        while (await reader.ReadAsync(ct)) { var no = reader.GetInt64(0); var issues = new List<string>(); rows.Add(new(no, reader.GetValue(1).ToString()!, reader.GetDateTime(2), Convert.ToInt32(reader.GetValue(3).ToString()), reader.GetValue(4).ToString()!, reader.IsDBNull(5) ? null : Convert.ToInt64(reader.GetValue(5).ToString()), reader.GetValue(6).ToString()!, reader.GetValue(7).ToString()!, reader.GetValue(8).ToString()!, InvoiceRegisterNumeric.Read(reader, 9, "الكمية / quantity", issues, false), InvoiceRegisterNumeric.Read(reader, 10, "سعر الوحدة / unit price", issues, true), InvoiceRegisterNumeric.Read(reader, 11, "المبلغ / amount", issues, true), InvoiceRegisterNumeric.Read(reader, 12, "تكلفة الوحدة / unit cost", issues, true), InvoiceRegisterNumeric.Read(reader, 13, "إجمالي التكلفة / total cost", issues, true), InvoiceRegisterNumeric.Read(reader, 14, "نسبة الضريبة / tax rate", issues, false), InvoiceRegisterNumeric.Read(reader, 15, "الضريبة / tax", issues, true), InvoiceRegisterNumeric.Read(reader, 16, "الإجمالي / total", issues, true), InvoiceRegisterNumeric.Read(reader, 17, "الربح / profit", issues, true), reader.GetValue(18).ToString()!, InvoiceRegisterNumeric.Issue(issues, no))); }
        return rows;
    }
}
