/*
 * Records a whole-sale return twice, first through the Pg connection and then through the Pos
 * connection, and runs a stock count that writes an adjustment document to the Pos database.
 * ReturnWholeSaleAsync follows the same sequence on each connection: reserve an id, set the sent
 * flag, insert the header, insert lines in position order, sync the items registry, then commit.
 * The Pos pass always runs and supplies the returned id. RunStockCountAsync works inside one
 * transaction. It numbers a header, compares counted totals with ITEMS.TOT_QTY, and writes one
 * line plus one stock update for each nonzero difference.
 */
using System.Data;
using Npgsql;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<SaleReturnResponse> ReturnWholeSaleAsync(SaleReturnRequest request, CancellationToken ct)
    {
        // Read once before any write, this flag decides whether a Pg-side failure aborts the whole
        // return or is swallowed so that the Pos write still runs.
        var pgMandatory = IsPgMandatory();

        // 1) PRIMARY: PostgreSQL (on-prem authoritative)
        try
        {
            // The missing-connection-string throw happens inside the try, so an absent Pg setting
            // is also swallowed when the flag is false.
            await using var pg = new NpgsqlConnection(conn("Pg") ?? throw new InvalidOperationException("Missing ConnectionStrings:Pg"));
            await pg.OpenAsync(ct);

            await using var pgTx = await pg.BeginTransactionAsync(ct);

            var pgNextId = await GetNextPosIdPgAsync(pg, pgTx, ct);
            await UpsertSentToZatcaPgAsync(pg, pgTx, true, ct);

            await InsertHeaderPgAsync(pg, pgTx, request, pgNextId, ct);

            foreach (var l in request.Lines.OrderBy(x => x.PositionNo))
            {
                // Per-unit values divide the line totals by the originally sold quantity, e.g.
                // Amount 30 over 3 sold gives 10. A zero or negative sold quantity yields 0
                // instead of dividing.
                var unitVat = l.OriginalSoldQty > 0 ? (l.VatAmount / l.OriginalSoldQty) : 0m;
                var unitPrice = l.OriginalSoldQty > 0 ? (l.Amount / l.OriginalSoldQty) : 0m;

                await InsertLinePgAsync(pg, pgTx, request, l, unitPrice, unitVat, ct);
            }

            await SyncItemsRegistryPgAsync(pg, pgTx, request, ct);
            await pgTx.CommitAsync(ct);
        }
        catch
        {
            // Any exception, cancellation included, lands here, and the uncommitted Pg transaction
            // rolls back on dispose. The exception is rethrown only when Pg is mandatory.
            if (pgMandatory) throw;
        }

        // 2) ALWAYS keep Oracle in sync
        await using var conn2 = new NpgsqlConnection(conn("Pos") ?? throw new InvalidOperationException("Missing ConnectionStrings:Pos"));
        // This pass runs whether or not the Pg pass succeeded. If it fails after the Pg commit,
        // the Pg rows stay committed.
        await conn2.OpenAsync(ct);

        await using var tx = await conn2.BeginTransactionAsync(ct);

        var nextId = await GetNextPosIdAsync(conn2, tx, ct);
        await UpsertSentToZatcaAsync(conn2, tx, true, ct);

        await InsertHeaderAsync(conn2, tx, request, nextId, ct);

        foreach (var l in request.Lines.OrderBy(x => x.PositionNo))
        {
            var unitVat = l.OriginalSoldQty > 0 ? (l.VatAmount / l.OriginalSoldQty) : 0m;
            var unitPrice = l.OriginalSoldQty > 0 ? (l.Amount / l.OriginalSoldQty) : 0m;

            await InsertLineAsync(conn2, tx, request, l, unitPrice, unitVat, ct);
        }

        await SyncItemsRegistryAsync(conn2, tx, request, ct);
        await tx.CommitAsync(ct);

        // The returned id is the one reserved on the Pos connection; the Pg id is not reported.
        return new SaleReturnResponse { ReturnedPosId = nextId };
    }

    public async Task<StockCountResponse> RunStockCountAsync(StockCountRequest x, CancellationToken ct)
    {
        await using var conn = new NpgsqlConnection(this.conn("Pos") ?? throw new InvalidOperationException("Missing ConnectionStrings:Pos"));
        await conn.OpenAsync(ct);

        await using var tx = await conn.BeginTransactionAsync(ct);

        long docNo;
        await using (var seqCmd = new NpgsqlCommand(
            @"SELECT nextval(pg_get_serial_sequence('""STK_FILE_IM_IN""','DCT_NO'));",
            conn, tx))
        {
            // PostgreSQL sequences are not rolled back, so a number taken here is consumed even if
            // the transaction later fails.
            docNo = Convert.ToInt64(await seqCmd.ExecuteScalarAsync(ct));
        }

        // The local server date with its time stripped is used for DATE_ADD, while DocDate comes
        // from the request.
        var today = DateTime.Now.Date;

        const string insHeaderSql = @"
INSERT INTO ""STK_FILE_IM_IN""
(
  ""DCT_NO"",
  ""DCT_DATE"",
  ""POST_CODE"",
  ""STATE"",
  ""TYPE"",
  ""DESCRIPTION"",
  ""DATE_ADD"",
  ""USER_CODE"",
  ""SHIFT_NO""
)
VALUES
(
  @DocNo,
  @DocDate,
  @PostCode,
  0,
  3,
  @Description,
  @DateAdd,
  @UserCode,
  @ShiftNo
);";

        await using (var headerCmd = new NpgsqlCommand(insHeaderSql, conn, tx))
        {
            headerCmd.Parameters.AddWithValue("DocNo", docNo);
            headerCmd.Parameters.AddWithValue("DocDate", (object?)x.DocDate ?? DBNull.Value);
            headerCmd.Parameters.AddWithValue("PostCode", (object?)x.PostCode ?? DBNull.Value);
            headerCmd.Parameters.AddWithValue("Description", (object?)x.Description ?? DBNull.Value);
            headerCmd.Parameters.AddWithValue("DateAdd", today);
            headerCmd.Parameters.AddWithValue("UserCode", (object?)x.Username ?? DBNull.Value);
            headerCmd.Parameters.AddWithValue("ShiftNo", (object?)x.ShiftNo ?? DBNull.Value);

            await headerCmd.ExecuteNonQueryAsync(ct);
        }

        // With no lines, the header is still committed and its document number returned.
        if (x.Lines is null || x.Lines.Count == 0)
        {
            await tx.CommitAsync(ct);
            return new StockCountResponse { DocNo = docNo, LinesInserted = 0 };
        }

        // Codes are trimmed and blanks dropped for the lookup. Totals are summed per trimmed code,
        // so two request lines for the same item merge into one counted quantity.
        var itemCodes = x.Lines.Select(l => l.ItemCode?.Trim()).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToArray();
        var docTotals = x.Lines.GroupBy(z => (z.ItemCode ?? "").Trim()).ToDictionary(g => g.Key, g => g.Sum(z => z.TotalQty));

        var itemNos = new List<(long POSITION_NO, string BARCODE, string ITEM_NO, decimal COST, decimal SALE, decimal TOT_QTY)>();
        const string pickSql = @"
SELECT
  ""POSITION_NO""::bigint AS ""POSITION_NO"",
  ""BARCODE""::text       AS ""BARCODE"",
  ""ITEM_NO""::text       AS ""ITEM_NO"",
  ""COST""::numeric       AS ""COST"",
  ""SALE""::numeric       AS ""SALE"",
  ""TOT_QTY""::numeric    AS ""TOT_QTY""
FROM ""ITEMS""
WHERE ""BARCODE"" = ANY(@Codes)
   OR ""ITEM_NO"" = ANY(@Codes);";

        await using (var pickCmd = new NpgsqlCommand(pickSql, conn, tx))
        {
            pickCmd.Parameters.Add(new NpgsqlParameter("Codes", itemCodes));

            await using var reader = await pickCmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var barcode = reader.IsDBNull(1) ? null : reader.GetString(1);
                var itemNo = reader.IsDBNull(2) ? null : reader.GetString(2);
                var cost = reader.GetDecimal(3);
                var sale = reader.GetDecimal(4);
                var tot = reader.GetDecimal(5);

                // The barcode is tried before the item number, and rows whose codes match neither
                // total are skipped.
                if (!docTotals.TryGetValue((barcode ?? "").Trim(), out var docQty) &&
                    !docTotals.TryGetValue((itemNo ?? "").Trim(), out docQty))
                    continue;

                // The difference is counted quantity minus current stock, e.g. counted 12 with
                // TOT_QTY 10 gives +2, and counted 7 gives -3.
                var adjQty = docQty - tot;

                itemNos.Add((reader.GetInt64(0), barcode, itemNo, cost, sale, adjQty));
            }
        }

        if (itemNos.Count == 0)
        {
            await tx.CommitAsync(ct);
            return new StockCountResponse { DocNo = docNo, LinesInserted = 0 };
        }

        const string insLineSql = @"
INSERT INTO ""STK_LINE_IM_IN""
(
  ""DCT_NO"",
  ""POSITION_NO"",
  ""BARCODE"",
  ""ITEM_NO"",
  ""COST"",
  ""SALE"",
  ""QTY"",
  ""VAT_PER"",
  ""VAT_AMOUNT"",
  ""STAT1""
)
VALUES
(
  @DocNo,
  @PosNo,
  @Barcode,
  @ItemNo,
  @Cost,
  @Sale,
  @Qty,
  @VatPer,
  @VatAmount,
  @Stat1
);";

        const int vatPer = 15;
        const int stat1 = 0;

        foreach (var it in itemNos)
        {
            // A zero difference writes neither a line nor a stock update.
            if (it.TOT_QTY == 0)
                continue;

            var qty = it.TOT_QTY;
            // VAT is extracted from a VAT-inclusive price: SALE 23 with qty 2 gives 46 * 15 / 115
            // = 6. Negative quantities give negative VAT.
            var vatAmount = it.SALE * qty * vatPer / (100 + vatPer);

            await using (var lineCmd = new NpgsqlCommand(insLineSql, conn, tx))
            {
                lineCmd.Parameters.AddWithValue("DocNo", docNo);
                lineCmd.Parameters.AddWithValue("PosNo", it.POSITION_NO);
                lineCmd.Parameters.AddWithValue("Barcode", (object?)it.BARCODE ?? DBNull.Value);
                lineCmd.Parameters.AddWithValue("ItemNo", (object?)it.ITEM_NO ?? DBNull.Value);
                lineCmd.Parameters.AddWithValue("Cost", it.COST);
                lineCmd.Parameters.AddWithValue("Sale", it.SALE);
                lineCmd.Parameters.AddWithValue("Qty", qty);
                lineCmd.Parameters.AddWithValue("VatPer", vatPer);
                lineCmd.Parameters.AddWithValue("VatAmount", vatAmount);
                lineCmd.Parameters.AddWithValue("Stat1", stat1);

                await lineCmd.ExecuteNonQueryAsync(ct);
            }

            const string upsSql = @"
UPDATE ""ITEMS""
SET
  ""TOT_QTY"" = COALESCE(""TOT_QTY"",0) + @Qty,
  ""DATE_EDIT"" = @DateEdit
WHERE ""POSITION_NO"" = @PosNo;";

            // Adding the difference to TOT_QTY, with null treated as 0, brings stock to the
            // counted value: 10 + 2 = 12.
            await using (var updCmd = new NpgsqlCommand(upsSql, conn, tx))
            {
                updCmd.Parameters.AddWithValue("Qty", qty);
                updCmd.Parameters.AddWithValue("DateEdit", (object?)x.DocDate ?? DBNull.Value);
                updCmd.Parameters.AddWithValue("PosNo", it.POSITION_NO);

                await updCmd.ExecuteNonQueryAsync(ct);
            }
        }

        // Header, lines and stock updates commit together. An exception before this point leaves
        // the transaction to roll back on dispose.
        await tx.CommitAsync(ct);

        return new StockCountResponse { DocNo = docNo, LinesInserted = itemNos.Count };
    }
}
