/*
 * Lists and loads stock orders held in FWATIR_SALE (headers) and TAFASIL_SALE (lines). Both
 * methods turn the kind string into a TYPE_OP value and a form name through StockOrderKind, and
 * require query permission on that form. They then limit results to the user's warehouse unless
 * TransferInquiryScopeAsync grants all warehouses. A document's warehouse is F_POX, or T_POX when
 * F_POX is null, and a null F_DELETE counts as not deleted.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<IReadOnlyList<StockOrderSearchRow>> SearchStockOrdersAsync(string kind, long userNo, string? query, CancellationToken ct)
    {
        var (type, form, _) = StockOrderKind(kind);
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, form, "query", ct);
        var scope = await TransferInquiryScopeAsync(cn, userNo, ct);
        await using var command = cn.CreateCommand();
        // Returns one row per header, with its line count and the item name of its first line by
        // D.M. The inner join to POX drops orders whose warehouse has no POX row. With :Q null
        // every text test passes. Otherwise the text must match part of the document number, the
        // notes, or any line's item name or barcode, ignoring case. Results are the newest 100 by
        // number.
        command.CommandText = """
SELECT F.FS_NO,F.FS_DATE,COALESCE(F.F_POX,F.T_POX),COALESCE(P.P_NAME,''),F.NOTES,
       COUNT(D.IT_NO),COALESCE((ARRAY_AGG(COALESCE(D.IT_NAME,'') ORDER BY D.M))[1],'')
FROM FWATIR_SALE F JOIN POX P ON P.P_NO=COALESCE(F.F_POX,F.T_POX)
LEFT JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO
WHERE F.TYPE_OP=:T AND COALESCE(F.F_DELETE,1)=1
  AND (:ALL=1 OR COALESCE(F.F_POX,F.T_POX)=:UW)
  AND (:Q IS NULL OR TO_CHAR(F.FS_NO) LIKE '%'||:Q||'%' OR
       UPPER(COALESCE(F.NOTES,'')) LIKE '%'||UPPER(:Q)||'%' OR
       EXISTS(SELECT 1 FROM TAFASIL_SALE X WHERE X.FS_NO=F.FS_NO AND
              (UPPER(COALESCE(X.IT_NAME,'')) LIKE '%'||UPPER(:Q)||'%' OR
               UPPER(COALESCE(X.BARCODE,'')) LIKE '%'||UPPER(:Q)||'%')))
GROUP BY F.FS_NO,F.FS_DATE,F.F_POX,F.T_POX,P.P_NAME,F.NOTES
ORDER BY F.FS_NO DESC LIMIT 100
""";
        command.Parameters.Add("T", NpgsqlDbType.Integer).Value = type;
        command.Parameters.Add("ALL", NpgsqlDbType.Integer).Value = scope.AllWarehouses ? 1 : 0;
        command.Parameters.Add("UW", NpgsqlDbType.Bigint).Value = scope.WarehouseNo;
        // A blank or whitespace search becomes NULL, so the SQL skips text filtering; any other
        // search is trimmed of surrounding spaces.
        command.Parameters.Add("Q", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(query) ? DBNull.Value : query.Trim();
        var result = new List<StockOrderSearchRow>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        // PostgreSQL returns COUNT as a 64-bit value, so the line count goes through
        // Convert.ToInt32 rather than a typed getter.
        while (await reader.ReadAsync(ct)) result.Add(new StockOrderSearchRow(
            Convert.ToInt64(reader.GetValue(0)), reader.GetDateTime(1), kind, Convert.ToInt64(reader.GetValue(2)), reader.GetString(3),
            reader.IsDBNull(4) ? null : reader.GetString(4), Convert.ToInt32(reader.GetValue(5)), reader.GetString(6)));
        return result;
    }

    public async Task<StockOrderDocument> GetStockOrderAsync(string kind, long userNo, long documentNo, CancellationToken ct)
    {
        var (type, form, _) = StockOrderKind(kind);
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, form, "query", ct);
        var scope = await TransferInquiryScopeAsync(cn, userNo, ct);
        await using var header = cn.CreateCommand();
        // Uses the same type, deletion and warehouse-scope filters as the search, so an order
        // outside the user's scope is reported as not found.
        header.CommandText = """
SELECT F.FS_DATE,COALESCE(F.F_POX,F.T_POX),COALESCE(P.P_NAME,''),F.NOTES
FROM FWATIR_SALE F JOIN POX P ON P.P_NO=COALESCE(F.F_POX,F.T_POX)
WHERE F.FS_NO=:F AND F.TYPE_OP=:T AND COALESCE(F.F_DELETE,1)=1
  AND (:ALL=1 OR COALESCE(F.F_POX,F.T_POX)=:UW)
""";
        header.Parameters.Add("F", NpgsqlDbType.Bigint).Value = documentNo;
        header.Parameters.Add("T", NpgsqlDbType.Integer).Value = type;
        header.Parameters.Add("ALL", NpgsqlDbType.Integer).Value = scope.AllWarehouses ? 1 : 0;
        header.Parameters.Add("UW", NpgsqlDbType.Bigint).Value = scope.WarehouseNo;
        await using var reader = await header.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
        if (!await reader.ReadAsync(ct)) throw new InvalidOperationException("STOCK_ORDER_NOT_FOUND");
        var date = reader.GetDateTime(0); var warehouseNo = Convert.ToInt64(reader.GetValue(1));
        var warehouseName = reader.GetString(2); var notes = reader.IsDBNull(3) ? null : reader.GetString(3);
        // The header reader is closed before the detail command runs, because an Npgsql connection
        // allows only one open reader at a time.
        await reader.DisposeAsync();
        var lines = new List<StockOrderDocumentLine>();
        await using var detail = cn.CreateCommand();
        // Detail lines have no scope filter of their own; they are read only after the header
        // query has passed. Unit factor and unit name come from the barcode row, so a barcode
        // absent from BAR_ITEMS gives factor 1 and an empty unit name. A missing quantity or total
        // becomes 0.
        detail.CommandText = """
SELECT D.IT_NO,COALESCE(D.BARCODE,''),COALESCE(D.IT_NAME,''),COALESCE(U.AL_NAME,''),
       COALESCE(B.TOTAL,1),COALESCE(D.ADAD,0),COALESCE(D.TOTAL,0)
FROM TAFASIL_SALE D
LEFT JOIN BAR_ITEMS B ON B.IT_NO=D.IT_NO AND UPPER(B.BAR_NO)=UPPER(D.BARCODE)
LEFT JOIN ALWAHDA U ON TO_CHAR(U.AL_NO)=B.UNITS
WHERE D.FS_NO=:F ORDER BY D.M,D.IT_NO
""";
        detail.Parameters.Add("F", NpgsqlDbType.Bigint).Value = documentNo;
        await using var rows = await detail.ExecuteReaderAsync(ct);
        while (await rows.ReadAsync(ct)) lines.Add(new StockOrderDocumentLine(
            Convert.ToInt64(rows.GetValue(0)), rows.GetString(1), rows.GetString(2), rows.GetString(3),
            rows.GetDecimal(4), rows.GetDecimal(5), rows.GetDecimal(6)));
        return new StockOrderDocument(documentNo, date, kind, warehouseNo, warehouseName, notes, lines);
    }
}
