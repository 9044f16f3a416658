/*
 * Posts a stock transfer between two warehouses as a single serializable transaction. After basic
 * request checks and a permission check, it resolves the user's ACT_NO, draws a document number
 * from a sequence and computes this year's next TW_NO and numeric P_NO for TYPE_OP 9 rows. It then
 * loads item name, barcode factor and cost per line and compares each item's summed requirement
 * with the source warehouse's stock. Finally it writes one FWATIR_SALE header and one TAFASIL_SALE
 * row per line, commits, and rolls back and rethrows on any exception.
 */
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;
using System.Text.Json;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<WarehouseTransferResponse> PostWarehouseTransferAsync(WarehouseTransferRequest r, CancellationToken ct)
    {
        // A transfer into the same warehouse is rejected before any connection is opened.
        if (r.FromWarehouseNo == r.ToWarehouseNo) throw new InvalidOperationException("TRANSFER_WAREHOUSES_MUST_DIFFER");
        // An empty line list or any line with zero or negative quantity rejects the whole request;
        // quantities 3 and 0 together fail.
        if (r.Lines.Count == 0 || r.Lines.Any(a => a.Quantity <= 0)) throw new InvalidOperationException("TRANSFER_LINES_REQUIRED");

        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(ct);
        // Numbering by MAX, stock reads and inserts all run inside this one serializable
        // transaction.
        await using var transaction = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            // Insert rights on the conversion form are checked before anything else is read.
            await RequireFormPermissionAsync(connection, r.UserNo, "conversion", "insert", ct, transaction);
            var today = DateTime.Today;

            long userId;
            await using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = """
SELECT COALESCE(U.ACT_NO,1) FROM USERS U WHERE U.US_NO=:U
""";
                cmd.Parameters.Add("U", NpgsqlDbType.Bigint).Value = r.UserNo;
                var value = await cmd.ExecuteScalarAsync(ct);
                // ACT_NO falls back to 1 in SQL, so a null result only comes from a missing user
                // row.
                if (value is null || value is DBNull) throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
                userId = Convert.ToInt64(value.ToString());
            }

            long operationNo;
            await using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                // This sequence value becomes FS_NO and links the header to every detail row.
                cmd.CommandText = "SELECT nextval('fwatir_sale_fs_no') FROM DUAL";
                operationNo = Convert.ToInt64((await cmd.ExecuteScalarAsync(ct))?.ToString());
            }

            long counter;
            long ptype;
            await using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                // Both values come from this year's TYPE_OP 9 rows: TW_NO max plus one, and the
                // largest all-digit P_NO plus one, skipping non-numeric P_NO. With max TW_NO 41
                // the counter is 42; with no rows yet both are 1.
                cmd.CommandText = """
SELECT COALESCE(MAX(TW_NO),0)+1,COALESCE(MAX(CASE WHEN REGEXP_LIKE(TO_CHAR(P_NO),'^[0-9]+$') THEN TO_NUMBER(P_NO) END),0)+1
FROM FWATIR_SALE WHERE EXTRACT(YEAR FROM FS_DATE)=EXTRACT(YEAR FROM :D) AND TYPE_OP=9
""";
                cmd.Parameters.Add("D", NpgsqlDbType.Date).Value = today;
                await using var reader = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
                // An aggregate without GROUP BY returns one row, so the read result is not
                // checked.
                await reader.ReadAsync(ct);
                counter = Convert.ToInt64(reader.GetValue(0).ToString());
                ptype = Convert.ToInt64(reader.GetValue(1).ToString());
            }

            // Emp is the looked-up ACT_NO echoed back by the query for each detail row.
            var details = new List<(WarehouseTransferLine Line,string Name,decimal Factor,decimal Cost,long Emp)>();
            foreach (var line in r.Lines)
            {
                await using var cmd = connection.CreateCommand();
                cmd.Transaction = transaction;
                // Item number and barcode must both match, the barcode ignoring case; a missing
                // name gives an empty string, factor 1, cost 0.
                cmd.CommandText = """
SELECT COALESCE(I.IT_NAME,''),COALESCE(B.TOTAL,1),COALESCE(I.T_COST,0),:A
FROM ITEMS I JOIN BAR_ITEMS B ON B.IT_NO=I.IT_NO
WHERE I.IT_NO=:I AND UPPER(B.BAR_NO)=UPPER(:B)
""";
                cmd.Parameters.Add("A", NpgsqlDbType.Bigint).Value = userId;
                cmd.Parameters.Add("I", NpgsqlDbType.Bigint).Value = line.ItemNo;
                cmd.Parameters.Add("B", NpgsqlDbType.Varchar).Value = line.Barcode;
                await using var reader = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
                // An unmatched item and barcode pair aborts the whole transfer, naming the item
                // number.
                if (!await reader.ReadAsync(ct)) throw new InvalidOperationException($"TRANSFER_ITEM_NOT_FOUND:{line.ItemNo}");
                details.Add((line, reader.GetValue(0).ToString()!, Convert.ToDecimal(reader.GetValue(1).ToString()), Convert.ToDecimal(reader.GetValue(2).ToString()), Convert.ToInt64(reader.GetValue(3).ToString())));
            }

            bool changed = false;
            // Grouping by item lets lines with different barcodes of one item be checked against a
            // single stock figure.
            foreach (var group in details.GroupBy(d => d.Line.ItemNo))
            {
                var available = await ReadCurrentStockAsync(connection, transaction, group.Key, r.FromWarehouseNo, ct);
                long saleType;
                long itemType;
                await using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    // Reads the source warehouse's SALE_NO_SUPPLY and the item's classification
                    // T_TYPE, each defaulting to 0.
                    cmd.CommandText = "SELECT COALESCE((SELECT SALE_NO_SUPPLY FROM POX WHERE P_NO=:P),0),COALESCE((SELECT T.T_TYPE FROM ITEMS I LEFT JOIN TASNIF T ON T.TA_NO=I.TA_NO WHERE I.IT_NO=:I),0) FROM DUAL";
                    cmd.Parameters.Add("P", NpgsqlDbType.Bigint).Value = r.FromWarehouseNo;
                    cmd.Parameters.Add("I", NpgsqlDbType.Bigint).Value = group.Key;
                    await using var reader = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
                    await reader.ReadAsync(ct);
                    saleType = Convert.ToInt32(reader.GetValue(0).ToString());
                    itemType = Convert.ToInt32(reader.GetValue(1).ToString());
                }
                // Required stock is in base units: quantity 3 at factor 12 plus quantity 5 at
                // factor 1 gives 41.
                var required = group.Sum(d => d.Line.Quantity * d.Factor);
                // A value of 1 in either flag skips the shortage check for this item.
                if (saleType != 1 && itemType != 1 && required > available)
                {
                    // Colons are replaced because the error message uses colons as field
                    // separators.
                    var itemName = group.First().Name.Replace(':', ' ');
                    // Without the override, a shortage fails with item, available, required and
                    // name.
                    if (!r.AllowNegativeStockOverride)
                        throw new InvalidOperationException($"NEGATIVE_STOCK_NOT_ALLOWED:{group.Key}:{available}:{required}:{itemName}");
                    // With the override, update rights are checked once per transfer, however many
                    // items are short.
                    if (!changed)
                    {
                        await RequireFormPermissionAsync(connection, r.UserNo, "conversion", "update", ct, transaction);
                        changed = true;
                    }
                }
            }

            await using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                // US_NO and USER_NO both take the request user, ACT_NO the looked-up value, F_POX
                // and T_POX source and target.
                cmd.CommandText = """
INSERT INTO FWATIR_SALE(FS_NO,FS_DATE,FS_DATETIME,TYPE_OP,P_NO,TW_NO,F_POX,T_POX,F_DELETE,US_NO,USER_NO,ACT_NO,NOTES,CONFIRM,TIME)
VALUES(:F,:D,CURRENT_TIMESTAMP,9,:PN,:TW,:FP,:TP,1,:U,:U,:A,:N,1,TO_CHAR(CURRENT_TIMESTAMP,'HH24:MI:SS'))
""";
                cmd.Parameters.Add("F", NpgsqlDbType.Bigint).Value = operationNo;
                cmd.Parameters.Add("D", NpgsqlDbType.Date).Value = today;
                cmd.Parameters.Add("PN", NpgsqlDbType.Bigint).Value = ptype;
                cmd.Parameters.Add("TW", NpgsqlDbType.Bigint).Value = counter;
                cmd.Parameters.Add("FP", NpgsqlDbType.Bigint).Value = r.FromWarehouseNo;
                cmd.Parameters.Add("TP", NpgsqlDbType.Bigint).Value = r.ToWarehouseNo;
                cmd.Parameters.Add("U", NpgsqlDbType.Bigint).Value = r.UserNo;
                cmd.Parameters.Add("A", NpgsqlDbType.Bigint).Value = userId;
                // The fixed note text is used alone, or followed by " | " and the trimmed user
                // notes.
                var note = string.IsNullOrWhiteSpace(r.Notes) ? "تحويل مخزني" : "تحويل مخزني | " + r.Notes.Trim();
                cmd.Parameters.Add("N", NpgsqlDbType.Varchar).Value = note;
                await cmd.ExecuteNonQueryAsync(ct);
            }

            // Detail rows keep request order; M is the 1-based line position.
            for (var m = 0; m < details.Count; m++)
            {
                var d = details[m];
                await using var cmd = connection.CreateCommand();
                cmd.Transaction = transaction;
                cmd.CommandText = """
INSERT INTO TAFASIL_SALE(FS_NO,IT_NO,IT_NAME,TOTAL,M,T_COST,BARCODE,ADAD,ACT_NO)
VALUES(:F,:I,:N,:T,:M,:C,:B,:Q,:A)
""";
                cmd.Parameters.Add("F", NpgsqlDbType.Bigint).Value = operationNo;
                cmd.Parameters.Add("I", NpgsqlDbType.Bigint).Value = d.Line.ItemNo;
                cmd.Parameters.Add("N", NpgsqlDbType.Varchar).Value = d.Name;
                // TOTAL stores the base quantity (quantity times factor), while ADAD keeps the
                // entered quantity.
                cmd.Parameters.Add("T", NpgsqlDbType.Numeric).Value = d.Line.Quantity * d.Factor;
                cmd.Parameters.Add("M", NpgsqlDbType.Integer).Value = m + 1;
                cmd.Parameters.Add("C", NpgsqlDbType.Numeric).Value = d.Cost;
                cmd.Parameters.Add("B", NpgsqlDbType.Varchar).Value = d.Line.Barcode;
                cmd.Parameters.Add("Q", NpgsqlDbType.Numeric).Value = d.Line.Quantity;
                cmd.Parameters.Add("A", NpgsqlDbType.Bigint).Value = d.Emp;
                await cmd.ExecuteNonQueryAsync(ct);
            }
            await transaction.CommitAsync(ct);
            // The response carries the sequence number, the yearly counter and the posting date.
            return new WarehouseTransferResponse(operationNo, counter, today, null);
        }
        catch { await transaction.RollbackAsync(ct); throw; }
    }
}
