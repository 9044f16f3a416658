/*
 * Posts a stock order as one serializable transaction. It validates the request, checks the user's
 * insert permission for the form, and reads the user's ACT_NO. It then confirms the warehouse and
 * looks up each line's name, unit factor and cost by item and barcode. For operation type 10 it
 * rejects orders that need more stock than is on hand. It then takes a number from a sequence,
 * writes one FWATIR_SALE header and one TAFASIL_SALE row per line, and commits. Any exception
 * after the transaction opens rolls it back and is rethrown.
 */
using System.Text;
using Npgsql;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<StockOrderResponse> PostStockOrderAsync(
        string kind, StockOrderRequest request, CancellationToken ct)
    {
        // The third element of the kind tuple is discarded. The operation type decides the stock
        // check and which warehouse column is filled, and the form key is used for the permission
        // check.
        var (operationType, formKey, _) = StockOrderKind(kind);
        // Quantities may have at most six decimals, so 1.5 passes and 0.1234567 fails. Null Notes
        // passes, because a lifted comparison with null is false.
        if (request.WarehouseNo <= 0 || request.Lines is null || request.Lines.Count == 0
            || request.Lines.Any(line => line.ItemNo <= 0 || string.IsNullOrWhiteSpace(line.Barcode)
                || line.Quantity <= 0 || decimal.Round(line.Quantity, 6) != line.Quantity)
            || request.Notes?.Length > 1000)
            throw new InvalidOperationException("STOCK_ORDER_DATA_INVALID");
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(ct);
        // Serializable isolation keeps the stock reads and the inserts in one consistent snapshot.
        // In PostgreSQL a conflicting concurrent order can fail with a serialization error, which
        // lands in the catch below.
        await using var transaction = connection.BeginTransaction(
            System.Data.IsolationLevel.Serializable);
        try
        {
            // The command has its own signed-in employee and form-insert entitlement.
            await RequireFormPermissionAsync(
                connection, request.UserNo, formKey, "insert", ct, transaction);
            await using var user = connection.CreateCommand();
            user.Transaction = transaction;
            user.CommandText = "SELECT COALESCE(ACT_NO,1) FROM USERS WHERE US_NO=:U AND COALESCE(US_DELETE,0)=0";
            user.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = request.UserNo;
            // A null result means no live user row. A row with a null ACT_NO yields 1, not null.
            var actNo = Convert.ToInt64(await user.ExecuteScalarAsync(ct) ?? throw new InvalidOperationException(
                "ACTIVE_USER_NOT_FOUND"));
            await using var warehouse = connection.CreateCommand();
            warehouse.Transaction = transaction;
            warehouse.CommandText = "SELECT COUNT(*) FROM POX WHERE P_NO=:P AND COALESCE(MASTAR,1)=1";
            warehouse.Parameters.Add("P", NpgsqlTypes.NpgsqlDbType.Bigint).Value = request.WarehouseNo;
            // Exactly one matching warehouse row is required, and a null MASTAR counts as 1.
            if (Convert.ToInt32(await warehouse.ExecuteScalarAsync(ct)) != 1)
                throw new InvalidOperationException("STOCK_ORDER_WAREHOUSE_NOT_FOUND");

            // Resolve every line to its legacy unit factor.
            var resolved = new List<(StockOrderLine Line, string Name, decimal UnitFactor, decimal Cost)>();
            foreach (var historyLine in request.Lines)
            {
                await using var item = connection.CreateCommand();
                item.Transaction = transaction;
                // Barcodes match regardless of case. An item with a null ACT_NO matches any
                // account. If several rows match, LIMIT 1 keeps one of them.
                item.CommandText = """
                SELECT COALESCE(I.IT_NAME,''),COALESCE(B.TOTAL,1),COALESCE(I.T_COST,0)
                FROM ITEMS I JOIN BAR_ITEMS B ON B.IT_NO=I.IT_NO
                WHERE I.IT_NO=:I AND UPPER(B.BAR_NO)=UPPER(:B)
                  AND COALESCE(I.ACT_NO,:A)=:A AND COALESCE(I.STATEADDED,1)=1
                LIMIT 1
                """;
                item.Parameters.Add("I", NpgsqlTypes.NpgsqlDbType.Bigint).Value = historyLine.ItemNo;
                // The trimmed barcode is also what gets stored on the detail row.
                item.Parameters.Add("B", NpgsqlTypes.NpgsqlDbType.Varchar).Value = historyLine.Barcode.Trim();
                item.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = actNo;
                await using var reader = await item.ExecuteReaderAsync(
                    System.Data.CommandBehavior.SingleRow, ct);
                if (!await reader.ReadAsync(ct))
                    throw new InvalidOperationException("STOCK_ORDER_ITEM_NOT_FOUND:" + historyLine.ItemNo);
                var unitFactor = reader.GetDecimal(1);
                // The factor converts order units to base units. A zero or negative factor would
                // make the stock check and TOTAL meaningless, so it is rejected.
                if (unitFactor <= 0) throw new InvalidOperationException("STOCK_ORDER_UNIT_FACTOR_INVALID");
                resolved.Add((historyLine, reader.GetString(0), unitFactor, reader.GetDecimal(2)));
            }

            // Block an outbound delivery that would create legacy negative stock.
            if (operationType == 10)
            {
                // Lines for the same item are summed before comparing. For example, item 5 ordered
                // as 2 × factor 12 plus 3 × factor 1 requires 27 against its current stock.
                foreach (var group in resolved.GroupBy(line => line.Line.ItemNo))
                {
                    var current = await ReadCurrentStockAsync(
                        connection, transaction, group.Key, request.WarehouseNo, ct);
                    var required = group.Sum(line => line.Line.Quantity * line.UnitFactor);
                    if (required > current)
                        throw new InvalidOperationException(
                            $"NEGATIVE_STOCK_NOT_ALLOWED:{group.Key}:{current}:{required}:{group.First().Name.Replace(':', ' ')}");
                }
            }

            await using var numberCommand = connection.CreateCommand();
            numberCommand.Transaction = transaction;
            // The sequence value is not returned on rollback, so a failed order leaves a gap in
            // the numbering.
            numberCommand.CommandText = "SELECT nextval('fwatir_sale_fs_no')";
            var operationNumber = Convert.ToInt64(await numberCommand.ExecuteScalarAsync(ct));
            // Local server date, stored as FS_DATE and returned to the caller.
            var today = DateTime.Today;
            await using var order = connection.CreateCommand();
            order.Transaction = transaction;
            // :F fills both FS_NO and P_NO, and :U fills both US_NO and USER_NO. F_DELETE and
            // CONFIRM are fixed at 1, and AMOUNT and NETTAX at 0.
            order.CommandText = """
            INSERT INTO FWATIR_SALE(FS_NO,FS_DATE,FS_DATETIME,TYPE_OP,P_NO,F_POX,T_POX,
                                    F_DELETE,US_NO,USER_NO,ACT_NO,NOTES,CONFIRM,TIME,AMOUNT,NETTAX)
            VALUES(:F,:D,CURRENT_TIMESTAMP,:T,:F,:FP,:TP,1,:U,:U,:A,:N,1,
                   TO_CHAR(CURRENT_TIMESTAMP,'HH24:MI:SS'),0,0)
            """;
            order.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Bigint).Value = operationNumber;
            order.Parameters.Add("D", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = today;
            order.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Integer).Value = operationType;
            // Type 10 sets only F_POX and type 11 sets only T_POX. Any other type leaves both
            // null.
            order.Parameters.Add("FP", NpgsqlTypes.NpgsqlDbType.Bigint).Value =
                operationType == 10 ? request.WarehouseNo : DBNull.Value;
            order.Parameters.Add("TP", NpgsqlTypes.NpgsqlDbType.Bigint).Value =
                operationType == 11 ? request.WarehouseNo : DBNull.Value;
            order.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = request.UserNo;
            order.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = actNo;
            order.Parameters.Add("N", NpgsqlTypes.NpgsqlDbType.Varchar).Value =
                string.IsNullOrWhiteSpace(request.Notes) ? DBNull.Value : request.Notes.Trim();
            await order.ExecuteNonQueryAsync(ct);
            for (var index = 0; index < resolved.Count; index++)
            {
                // M is the line's 1-based position in the request order.
                var (historyLine, name, unitFactor, cost) = resolved[index];
                await using var detail = connection.CreateCommand();
                detail.Transaction = transaction;
                detail.CommandText = """
                INSERT INTO TAFASIL_SALE(FS_NO,IT_NO,IT_NAME,TOTAL,M,T_COST,BARCODE,ADAD,ACT_NO)
                VALUES(:F,:I,:N,:T,:M,:C,:B,:Q,:A)
                """;
                detail.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Bigint).Value = operationNumber;
                detail.Parameters.Add("I", NpgsqlTypes.NpgsqlDbType.Bigint).Value = historyLine.ItemNo;
                detail.Parameters.Add("N", NpgsqlTypes.NpgsqlDbType.Varchar).Value = name;
                // TOTAL is in base units and ADAD keeps the ordered quantity. For example, a
                // quantity of 2 at factor 12 stores TOTAL 24 and ADAD 2.
                detail.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Numeric).Value =
                    historyLine.Quantity * unitFactor;
                detail.Parameters.Add("M", NpgsqlTypes.NpgsqlDbType.Integer).Value = index + 1;
                detail.Parameters.Add("C", NpgsqlTypes.NpgsqlDbType.Numeric).Value = cost;
                detail.Parameters.Add("B", NpgsqlTypes.NpgsqlDbType.Varchar).Value = historyLine.Barcode.Trim();
                detail.Parameters.Add("Q", NpgsqlTypes.NpgsqlDbType.Numeric).Value = historyLine.Quantity;
                detail.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = actNo;
                await detail.ExecuteNonQueryAsync(ct);
            }
            // Nothing is visible to other sessions until this commit succeeds.
            await transaction.CommitAsync(ct);
            return new StockOrderResponse(operationNumber, today);
        }
        catch
        {
            // Rollback uses the same token, and the bare throw keeps the original exception and
            // stack.
            await transaction.RollbackAsync(ct);
            throw;
        }
    }
}
