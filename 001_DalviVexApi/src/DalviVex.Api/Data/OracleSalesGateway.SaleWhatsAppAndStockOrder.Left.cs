/*
 * Queues a WhatsApp message for a sale and posts a stock-order manifest. Each method runs in one
 * transaction on its own Npgsql connection, and any exception rolls it back and is rethrown.
 * QueueSaleWhatsAppAsync runs in this order: it checks query permission, confirms the sale is
 * visible to the caller, and rejects a sale that already has a queued entry. It then passes a
 * FILE_COUNT check, which also spends one unit of balance for manual sends, and finally inserts
 * the queue row. PostStockOrderAsync reads the manifest header and buffers its lines. For each
 * line it adjusts item stock, claims a FILE_COUNT row and writes an audit record, then moves the
 * header from status 0 to 1 with the summed cost.
 */
using System.Collections.Concurrent;
using System.Globalization;
using DalviVex.Api.Contracts;
using Npgsql;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Returns the WQ_NO of the inserted queue row. automatic picks the policy check instead of the
    /// balance decrement and stores 0 rather than 1 in MEDIA_DELETE and ADD_QR. A non-null
    /// captionOverride replaces the loaded message text.
    /// </summary>
    public async Task<int> QueueSaleWhatsAppAsync(
        long userNo,
        long saleNo,
        string mediaPath,
        CancellationToken ct,
        bool automatic = false,
        string? captionOverride = null)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // The permission check runs on the open connection before the transaction begins, so a
        // refused caller never starts one.
        await RequireSaleWhatsAppQueryPermissionAsync(cn, userNo, ct);
        await using var tx = await cn.BeginTransactionAsync(ct);
        try
        {
            await using var sale = cn.CreateCommand(); sale.Transaction = tx;
            // The sale must have TYPE_OP 1 to 4 and F_DELETE of 1 or null. The caller must be its
            // owner (US_NO, falling back to USER_NO), or a user with MANAGER or STATE_JARD set to
            // 1.
            sale.CommandText = """
                SELECT F.FS_NO,F.TYPE_OP,COALESCE(F.US_NO,F.USER_NO)
                  FROM FWATIR_SALE F
                 WHERE F.FS_NO=:F AND F.TYPE_OP IN(1,2,3,4) AND COALESCE(F.F_DELETE,1)=1
                   AND (COALESCE(F.US_NO,F.USER_NO)=:U OR EXISTS(SELECT 1 FROM USERS X WHERE X.US_NO=:U AND (COALESCE(X.MANAGER,0)=1 OR COALESCE(X.STATE_JARD,0)=1)))
                """;
            sale.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Numeric).Value = saleNo;
            sale.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Numeric).Value = userNo;
            await using var saleRow = await sale.ExecuteReaderAsync(ct);
            if (!await saleRow.ReadAsync(ct)) throw new InvalidOperationException("SALE_NOT_FOUND_OR_NOT_ALLOWED");
            // The reader is closed here because the next command runs on the same connection.
            await saleRow.CloseAsync();

            await using var same = cn.CreateCommand(); same.Transaction = tx;
            // Only rows still in 'queued' status count, so a sale whose earlier entry has moved to
            // another status can be queued again.
            same.CommandText = "SELECT COUNT(*) FROM WHATSAPP_QUEUE WHERE FS_NO=:F AND STATUS='queued'";
            same.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Numeric).Value = saleNo;
            if (Convert.ToInt64(await same.ExecuteScalarAsync(ct)) > 0) throw new InvalidOperationException("SALE_ALREADY_QUEUED");

            await using var count = cn.CreateCommand(); count.Transaction = tx;
            if (automatic)
            {
                // Automatic sends spend no balance. The row only matches when balance is positive
                // and the other conditions hold. RETURNING yields 'sms' only when a row was
                // updated, so a null result raises the policy error.
                count.CommandText = "UPDATE FILE_COUNT SET ID=0 WHERE ID=4132 AND FILE_T='sms' AND F_HALA_BALNET_MOSB3=0 AND COALESCE(BALANCE,0)>0 RETURNING FILE_T";
                var id = await count.ExecuteScalarAsync(ct);
                if (id is not "sms") throw new InvalidOperationException("AUTO_WHATSAPP_POLICY_NOT_PERMITTED");
            }
            else
            {
                // Manual sends decrement BALANCE in the same statement that requires it to be
                // positive, so two concurrent callers cannot both spend a balance of 1. Example:
                // BALANCE 1 becomes 0 and 0 is returned; BALANCE 0 matches no row and null is
                // returned.
                count.CommandText = "UPDATE FILE_COUNT SET BALANCE=COALESCE(BALANCE,0)-1,ID=0 WHERE ID=4132 AND FILE_T='sms' AND F_HALA_BALNET_MOSB3=0 AND COALESCE(BALANCE,0)>0 RETURNING BALANCE";
                var left = await count.ExecuteScalarAsync(ct);
                if (left is null || Convert.ToDecimal(left, CultureInfo.InvariantCulture) < 0) throw new InvalidOperationException("WHATSAPP_BALANCE_EXHAUSTED");
            }

            await using var insert = cn.CreateCommand(); insert.Transaction = tx;
            insert.CommandText = """
                INSERT INTO WHATSAPP_QUEUE(FS_NO,INV_NUMBER,DESTINATION,MESSAGE_TEXT,MEDIA_PATH,MEDIA_DELETE,ADD_QR,CREATED_BY,STATUS)
                VALUES(:F,:INV,:D,:T,:M,CASE WHEN :A=1 THEN 0 ELSE 1 END,CASE WHEN :A=1 THEN 0 ELSE 1 END,:U,'queued') RETURNING WQ_NO
                """;
            insert.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Numeric).Value = saleNo;
            insert.Parameters.Add("INV", NpgsqlTypes.NpgsqlDbType.Varchar).Value = await LoadSaleInvoiceAsync(cn, tx, saleNo, ct);
            insert.Parameters.Add("D", NpgsqlTypes.NpgsqlDbType.Varchar).Value = await LoadSaleDestinationAsync(cn, tx, saleNo, ct);
            // Example: a 5000-character override is stored as its first 4096 characters, and a
            // shorter one is stored whole. A null override loads the text from the sale.
            insert.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Text).Value = captionOverride is null ? await LoadSaleWaTextAsync(cn, tx, saleNo, ct) : captionOverride[..Math.Min(4096, captionOverride.Length)];
            insert.Parameters.Add("M", NpgsqlTypes.NpgsqlDbType.Text).Value = (object?)mediaPath ?? DBNull.Value;
            insert.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Numeric).Value = automatic ? 1 : 0;
            insert.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Numeric).Value = userNo;
            var id2 = Convert.ToInt32(await insert.ExecuteScalarAsync(ct));
            await tx.CommitAsync(ct);
            return id2;
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>
    /// StockOrderKind maps kind to the operation code used as KIND_MANFO, the FILE_COUNT file type
    /// and a default label. A blank request label falls back to that default.
    /// </summary>
    public async Task<StockOrderResponse> PostStockOrderAsync(string kind, StockOrderRequest request, CancellationToken ct)
    {
        var (oper, fileType, defaultLabel) = StockOrderKind(kind);
        if (request.ManifestoNo <= 0) throw new InvalidOperationException("STOCK_ORDER_INVALID");
        var label = string.IsNullOrWhiteSpace(request.Label) ? defaultLabel : request.Label.Trim();
        // The schema check runs before the transaction and is given no transaction.
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct); await EnsureSaleSchemaAsync(cn, null, ct);
        await using var tx = await cn.BeginTransactionAsync(ct);
        try
        {
            await using var head = cn.CreateCommand(); head.Transaction = tx;
            // Column 4 is MANFO_COST, else MANFO_SALE, else 0; it becomes the unit amount
            // multiplied into the total.
            head.CommandText = "SELECT MANIFESTO_NO,COALESCE(KHAZNA_NO,0),COALESCE(US_NO,0),COALESCE(MANFO_TYPE,0),COALESCE(MANFO_COST,MANFO_SALE,0) FROM MANFO_HD WHERE MANIFESTO_NO=:M AND KIND_MANFO=:K";
            head.Parameters.Add("M", NpgsqlTypes.NpgsqlDbType.Numeric).Value = request.ManifestoNo;
            head.Parameters.Add("K", NpgsqlTypes.NpgsqlDbType.Numeric).Value = oper;
            await using var header = await head.ExecuteReaderAsync(ct);
            if (!await header.ReadAsync(ct)) throw new InvalidOperationException("STOCK_ORDER_HEADER_NOT_FOUND");
            var stockNo = Convert.ToInt64(header.GetValue(1)); var userNo = Convert.ToInt64(header.GetValue(2));
            var transactionType = Convert.ToInt32(header.GetValue(3)); var unit = await header.IsDBNullAsync(4) ? 0 : Convert.ToDecimal(header.GetValue(4));
            await header.CloseAsync();
            int posted = 0; decimal total = 0; long firstOperation = 0L;
            await using var rows = cn.CreateCommand(); rows.Transaction = tx;
            // For operation 10 each line's quantity is QUANTITY, and Diff equals it. For other
            // kinds the quantity is QUANTITY minus QUANTITY2, and Diff is the item's MID_BALANCE
            // minus that quantity.
            rows.CommandText = oper == 10
                ? "SELECT ORDER_NO,ITEM_NO,COALESCE(QUANTITY,0) FROM ORDER_ADD WHERE MANIFESTO_NO=:M AND KIND_MANFO=:K ORDER BY ORDER_NO"
                : "SELECT O.ORDER_NO,O.ITEM_NO,COALESCE(O.QUANTITY,0)-COALESCE(O.QUANTITY2,0),COALESCE(I.MID_BALANCE,0) FROM ORDER_ADD O JOIN ITEMS I ON I.ITEM_NO=O.ITEM_NO WHERE O.MANIFESTO_NO=:M AND O.KIND_MANFO=:K ORDER BY O.ORDER_NO";
            rows.Parameters.Add("M", NpgsqlTypes.NpgsqlDbType.Numeric).Value = request.ManifestoNo; rows.Parameters.Add("K", NpgsqlTypes.NpgsqlDbType.Numeric).Value = oper;
            await using var rd = await rows.ExecuteReaderAsync(ct);
            // Lines are buffered and the reader is closed because the per-line commands cannot run
            // on the connection while a reader is open.
            var lines = new List<(long Order, long Item, decimal Qty, decimal Diff)>();
            while (await rd.ReadAsync(ct))
            {
                var lineQty = Convert.ToDecimal(rd.GetValue(2));
                // Example for a kind other than 10: QUANTITY 10, QUANTITY2 3 and MID_BALANCE 20
                // give Qty 7 and Diff 13.
                lines.Add((Convert.ToInt64(rd.GetValue(0)), Convert.ToInt64(rd.GetValue(1)), lineQty, oper == 10 ? lineQty : Convert.ToDecimal(rd.GetValue(3)) - lineQty));
            }
            await rd.CloseAsync();
            foreach (var (order, item, qty, diff) in lines)
            {
                await using var stock = cn.CreateCommand(); stock.Transaction = tx;
                // Operation 10 lowers BALANCE by the quantity; other kinds add Diff to
                // MID_BALANCE.
                stock.CommandText = oper == 10
                    ? "UPDATE ITEMS SET BALANCE=COALESCE(BALANCE,0)-:Q WHERE ITEM_NO=:I"
                    : "UPDATE ITEMS SET MID_BALANCE=COALESCE(MID_BALANCE,0)+:Q WHERE ITEM_NO=:I";
                stock.Parameters.Add("Q", NpgsqlTypes.NpgsqlDbType.Numeric).Value = oper == 10 ? qty : diff;
                stock.Parameters.Add("I", NpgsqlTypes.NpgsqlDbType.Numeric).Value = item; await stock.ExecuteNonQueryAsync(ct);

                await using var newman = cn.CreateCommand(); newman.Transaction = tx;
                // Claims a FILE_COUNT row of this file type whose ID is 0 and stamps it with the
                // manifest, order number and stock number. If no row matches, the operation number
                // is 0.
                newman.CommandText = "UPDATE FILE_COUNT SET MANIFESTO_NO=:M,STATUS=1,F_DEFAULNO=NULL,ID=:I,TRANSACTION_NO=:T WHERE ID=0 AND FILE_T=:F RETURNING TRANSACTION_NO";
                newman.Parameters.Add("M", NpgsqlTypes.NpgsqlDbType.Numeric).Value = request.ManifestoNo;
                newman.Parameters.Add("I", NpgsqlTypes.NpgsqlDbType.Numeric).Value = order;
                newman.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Numeric).Value = stockNo; newman.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Varchar).Value = fileType;
                var operationValue = await newman.ExecuteScalarAsync(ct);
                var operation = operationValue is null or DBNull ? 0L : Convert.ToInt64(operationValue);
                // Keeps the first nonzero operation number; leading zeros leave it at 0 until a
                // nonzero one arrives.
                firstOperation = firstOperation == 0L ? operation : firstOperation;
                await using var audit = cn.CreateCommand(); audit.Transaction = tx;
                // The audit row copies the price and bonus columns from ORDER_ADD and records Diff
                // as ORD_QUANTITY.
                audit.CommandText = "INSERT INTO FILE_COUNT_AUDIT(OPERATION_NO,MANIFESTO_NO,ITEM_NO,ACTION_TYPE,FILE_T,STOCK_NO,INV_NO,ORD_QUANTITY,ORD_PRICE_SALE,ORD_PRICE_COST,ORD_BONUS,US_NO,TYPE_OPER) SELECT :O,MANIFESTO_NO,ITEM_NO,'POST',:F,:S,ORDER_NO,:Q,ORD_PRICE_SALE,ORD_PRICE_COST,ORD_BONUS,:U,:T FROM ORDER_ADD WHERE ORDER_NO=:I";
                audit.Parameters.Add("O", NpgsqlTypes.NpgsqlDbType.Numeric).Value = operation; audit.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Varchar).Value = fileType;
                audit.Parameters.Add("S", NpgsqlTypes.NpgsqlDbType.Numeric).Value = stockNo; audit.Parameters.Add("Q", NpgsqlTypes.NpgsqlDbType.Numeric).Value = diff; audit.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Numeric).Value = userNo; audit.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Numeric).Value = transactionType; audit.Parameters.Add("I", NpgsqlTypes.NpgsqlDbType.Numeric).Value = order; await audit.ExecuteNonQueryAsync(ct);
                // Example: unit 2.5 with Diffs 4 and -3 gives 2.5×4 + 2.5×3 = 17.5, because the
                // absolute Diff is used.
                posted++; total += unit*Math.Abs(diff);
            }
            // A manifest with no lines throws, and the stock updates already made are rolled back.
            if (posted==0) throw new InvalidOperationException("STOCK_ORDER_HAS_NO_LINES");

            await using var submit = cn.CreateCommand(); submit.Transaction = tx;
            // The STATUS=0 condition lets a manifest be posted once. If another caller already
            // changed the status, no row is returned and everything rolls back.
            submit.CommandText = "UPDATE MANFO_HD SET STATUS=1,MANFO_COST=:T,TYPE_MANFO_COST=COALESCE(TYPE_MANFO_COST,0)+1,LAST_UPDATE=CURRENT_TIMESTAMP WHERE MANIFESTO_NO=:M AND STATUS=0 RETURNING MANIFESTO_NO";
            submit.Parameters.Add("M", NpgsqlTypes.NpgsqlDbType.Numeric).Value = request.ManifestoNo;
            // The stored cost is rounded to 4 decimals, while the response carries the unrounded
            // total.
            submit.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Numeric).Value = Math.Round(total,4);
            if (await submit.ExecuteScalarAsync(ct) is null) throw new InvalidOperationException("STOCK_ORDER_STATUS_CHANGED");
            await tx.CommitAsync(ct); return new(request.ManifestoNo,oper,posted,total,firstOperation,label);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }
}
