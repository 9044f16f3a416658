/*
 * Deletes purchase invoices and records purchase returns in PostgreSQL through Npgsql. Each write
 * path runs in one serializable transaction that is rolled back and rethrown on any exception. A
 * delete checks permission and refuses purchases that still have live returns. It then captures
 * the affected items, removes journal rows, detail rows and the header flag, and recomputes those
 * items' average cost. A return quote reads the latest supplier cost and the current stock, and
 * posting a return checks request lines against remaining quantities, inserts header and details,
 * and posts a journal entry only when confirmed.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Every step shares one connection and transaction, so a failure at any point leaves journal,
    /// detail and header rows as they were.
    /// </summary>
    public async Task DeletePurchaseAsync(long purchaseNo, long userNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // Serializable isolation keeps the return check, the deletes and the cost recalculation
        // consistent with one snapshot of the data.
        await using var tx = cn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            await RequireFormPermissionAsync(cn, userNo, "fwatir_in", "delete", ct, tx);
            // Runs before anything is deleted, so a purchase referenced by a live return (type 7
            // or 8) is never touched.
            await EnsurePurchaseHasNoReturns(cn, tx, purchaseNo, ct);
            // Item numbers must be read before the TAFASIL_SALE rows are deleted below; afterwards
            // the query would return nothing to recalculate.
            var affectedItems = await PurchaseItemNumbers(cn, tx, purchaseNo, ct);
            // Journal rows go first; if the header update later finds no row, the rollback
            // restores them with the detail rows.
            await DeletePurchaseEntry(cn, tx, purchaseNo, ct);
            await using (var d = cn.CreateCommand())
            {
                d.Transaction = tx;
                d.CommandText = "DELETE FROM TAFASIL_SALE WHERE FS_NO=:F";
                d.Parameters.Add("F", NpgsqlDbType.Bigint).Value = purchaseNo;
                await d.ExecuteNonQueryAsync(ct);
            }
            await using (var d = cn.CreateCommand())
            {
                d.Transaction = tx;
                // Only live purchase headers (TYPE_OP 5 or 6, BOXIN null, F_DELETE 1 or null) are
                // flagged with F_DELETE=0; anything else, including a repeat delete, matches zero
                // rows.
                d.CommandText = "UPDATE FWATIR_SALE SET F_DELETE=0,COMMITED_BUY=0 WHERE FS_NO=:F AND TYPE_OP IN(5,6) AND BOXIN IS NULL AND COALESCE(F_DELETE,1)=1";
                d.Parameters.Add("F", NpgsqlDbType.Bigint).Value = purchaseNo;
                var modified = await d.ExecuteNonQueryAsync(ct);
                if (modified == 0)
                    throw new InvalidOperationException("PURCHASE_NOT_FOUND");
            }
            // The header is flagged before this call, so the live-purchase filter in the
            // recalculation already excludes this invoice.
            await RecalculateItemAverageCosts(cn, tx, affectedItems, ct);
            await tx.CommitAsync(ct);
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }
    /// <summary>
    /// Counts live returns whose REF_BACK holds this purchase number; REF_BACK is compared as text
    /// because returns store it as a string when inserted.
    /// </summary>
    private static async Task EnsurePurchaseHasNoReturns(NpgsqlConnection cn, NpgsqlTransaction tx, long purchaseNo, CancellationToken ct)
    {
        await using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "SELECT COUNT(*) FROM FWATIR_SALE WHERE TYPE_OP IN(7,8) AND REF_BACK::text=CAST(:F AS text) AND COALESCE(F_DELETE,1)=1";
        c.Parameters.Add("F", NpgsqlDbType.Bigint).Value = purchaseNo;
        if (Convert.ToInt32(await c.ExecuteScalarAsync(ct)) > 0)
            throw new InvalidOperationException("PURCHASE_HAS_RETURNS");
    }
    /// <summary>
    /// Child rows are found through their parent's K_NO, so they must be deleted while the
    /// PARENT_KAID rows for REF_KAID_NO=2 still exist.
    /// </summary>
    private static async Task DeletePurchaseEntry(NpgsqlConnection cn, NpgsqlTransaction tx, long purchaseNo, CancellationToken ct)
    {
        await using (var children = cn.CreateCommand())
        {
            children.Transaction = tx;
            children.CommandText = "DELETE FROM CHILD_KAID WHERE K_NO IN(SELECT K_NO FROM PARENT_KAID WHERE REF_KAID_NO=2 AND REF_NO=:F)";
            children.Parameters.Add("F", NpgsqlDbType.Bigint).Value = purchaseNo;
            await children.ExecuteNonQueryAsync(ct);
        }
        await using var p = cn.CreateCommand();
        p.Transaction = tx;
        p.CommandText = "DELETE FROM PARENT_KAID WHERE REF_KAID_NO=2 AND REF_NO=:F";
        p.Parameters.Add("F", NpgsqlDbType.Bigint).Value = purchaseNo;
        await p.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Expects exactly one journal header for the purchase when confirmed and none otherwise; zero
    /// or duplicate headers throw.
    /// </summary>
    private static async Task VerifyPurchaseEntryState(NpgsqlConnection cn, NpgsqlTransaction tx, long purchaseNo, bool confirmed, CancellationToken ct)
    {
        await using var command = cn.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT COUNT(*) FROM PARENT_KAID WHERE REF_KAID_NO=2 AND REF_NO=:F";
        command.Parameters.Add("F", NpgsqlDbType.Bigint).Value = purchaseNo;
        var actual = Convert.ToInt32(await command.ExecuteScalarAsync(ct));
        if (actual != (confirmed ? 1 : 0))
            throw new InvalidOperationException("PURCHASE_ENTRY_SYNC_FAILED");
    }
    /// <summary>
    /// Passes only when exactly one journal line on the settlement account has DAIN within 0.01 of
    /// the total; with total 115.00, a line of 115.004 passes, 114.98 fails, and two matching lines
    /// also fail.
    /// </summary>
    private static async Task VerifyPurchaseSettlementAccount(NpgsqlConnection cn, NpgsqlTransaction tx, long purchaseNo, long settlementAccountNo, decimal total, CancellationToken ct)
    {
        await using var command = cn.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
            SELECT COUNT(*) FROM CHILD_KAID C JOIN PARENT_KAID P ON P.K_NO=C.K_NO
            WHERE P.REF_KAID_NO=2 AND P.REF_NO=:F AND C.HISAB_NO=:A
              AND ABS(COALESCE(C.DAIN,0)-:T)<0.01
            """;
        command.Parameters.Add("F", NpgsqlDbType.Bigint).Value = purchaseNo;
        command.Parameters.Add("A", NpgsqlDbType.Bigint).Value = settlementAccountNo;
        command.Parameters.Add("T", NpgsqlDbType.Numeric).Value = total;
        var actual = Convert.ToInt32(await command.ExecuteScalarAsync(ct));
        if (actual != 1)
            throw new InvalidOperationException("PURCHASE_SETTLEMENT_ENTRY_SYNC_FAILED");
    }
    /// <summary>
    /// DISTINCT plus the HashSet leave each item once, however many detail lines it has on the
    /// invoice.
    /// </summary>
    private static async Task<HashSet<long>> PurchaseItemNumbers(NpgsqlConnection cn, NpgsqlTransaction tx, long purchaseNo, CancellationToken ct)
    {
        var result = new HashSet<long>();
        await using var command = cn.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT DISTINCT IT_NO FROM TAFASIL_SALE WHERE FS_NO=:F";
        command.Parameters.Add("F", NpgsqlDbType.Bigint).Value = purchaseNo;
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            result.Add(Convert.ToInt64(reader.GetValue(0).ToString()));
        return result;
    }
    private static async Task RecalculateItemAverageCosts(NpgsqlConnection cn, NpgsqlTransaction tx, IEnumerable<long> itemNumbers, CancellationToken ct)
    {
        // One UPDATE per item; an empty set leaves ITEMS unchanged.
        foreach (var itemNo in itemNumbers)
        {
            // lots lists every live purchase line of the item twice: O=1 with T_TOTALCOST_BEFOR,
            // and O=2 with COST_BEFOR when COST_BEFOR_ADAD>0, else COST_BEFOR plus the invoice
            // NETTAX shared by the line's PURCAHSECOST_BEFOR (floored at 0.0001 to avoid division
            // by zero). entry sums cost×qty and qty over both copies; free takes
            // GIA_ASL+ADD_EXPENSES_COST and C_MIN from ITEMS, each floored at 0.
            const string sql = """
                WITH lots AS(
                 SELECT D.T_TOTALCOST_BEFOR AS COST,D.T_TOTAL AS QTY,1 AS O,F.FS_DATE,F.FS_NO,D.TD_NO
                    FROM FWATIR_SALE F JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO
                   WHERE D.IT_NO=:I AND F.TYPE_OP IN(5,6) AND COALESCE(F.F_DELETE,1)=1 AND COALESCE(D.T_TOTAL,0)>0
                 UNION ALL
                 SELECT CASE WHEN COALESCE(D.COST_BEFOR_ADAD,0)>0 THEN D.COST_BEFOR
                       ELSE COALESCE(D.COST_BEFOR,0)+(COALESCE(F.NETTAX,0)*(COALESCE(D.PURCAHSECOST_BEFOR,0)/GREATEST(SUM(D.PURCAHSECOST_BEFOR) OVER (PARTITION BY F.FS_NO),0.0001))) END AS COST,D.T_TOTAL AS QTY,2 AS O,F.FS_DATE,F.FS_NO,D.TD_NO
                    FROM FWATIR_SALE F JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO
                   WHERE D.IT_NO=:I AND F.TYPE_OP IN(5,6) AND COALESCE(F.F_DELETE,1)=1 AND COALESCE(D.T_TOTAL,0)>0),
                 entry AS(SELECT COALESCE(SUM(COST*QTY),0) C,COALESCE(SUM(QTY),0) Q FROM lots),
                 ordered AS(SELECT COST,QTY,ROW_NUMBER() OVER(ORDER BY O,FS_DATE DESC,FS_NO DESC,TD_NO DESC) AS RN
                    FROM lots),
                 free AS(SELECT GREATEST((SELECT GIA_ASL+ADD_EXPENSES_COST FROM ITEMS WHERE IT_NO=:I),0) C,
                  GREATEST((SELECT C_MIN FROM ITEMS WHERE IT_NO=:I),0) Q),
                 drawn AS(SELECT COALESCE(SUM(COST*GREATEST(LEAST(QTY,GREATEST((SELECT Q FROM entry)-(SELECT Q FROM free),0)-COALESCE((SELECT SUM(QTY) FROM ordered O2 WHERE O2.RN<O.RN),0)),0)),0) C,
                  COALESCE(SUM(GREATEST(LEAST(QTY,GREATEST((SELECT Q FROM entry)-(SELECT Q FROM free),0)-COALESCE((SELECT SUM(QTY) FROM ordered O2 WHERE O2.RN<O.RN),0)),0)),0) Q FROM ordered O)
                UPDATE ITEMS SET COST_AVR=CASE WHEN (SELECT Q FROM entry)+(SELECT Q FROM free)-(SELECT Q FROM drawn) > 0 THEN
                 ((SELECT C FROM entry)+(SELECT C FROM free)-(SELECT C FROM drawn))/((SELECT Q FROM entry)+(SELECT Q FROM free)-(SELECT Q FROM drawn)) ELSE 0 END
                 WHERE IT_NO=:I
                """;
            // drawn walks lots in RN order (O=1 first, newest first) taking quantity up to entry Q
            // minus free Q; e.g. one line of 10 with costs 9 and 10, free Q 4 and C 12: draw 16 =
            // 90+60, leaving (190+12-150)/(20+4-16)=6.5, else 0 when no quantity remains.
            await using var command = cn.CreateCommand();
            command.Transaction = tx;
            command.CommandText = sql;
            command.Parameters.Add("I", NpgsqlDbType.Numeric).Value = itemNo;
            await command.ExecuteNonQueryAsync(ct);
        }
    }
    /// <summary>
    /// Only a user that IsPurchaseReturnManagerAsync accepts may be quoted an item never bought
    /// from the supplier.
    /// </summary>
    public async Task<PurchaseReturnItemQuote> GetPurchaseReturnItemQuoteAsync(long userNo, long supplierNo, long warehouseNo, long itemNo, string barcode, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "fwatir_out", "query", ct);
        var allowWithoutPurchase = await IsPurchaseReturnManagerAsync(cn, null, userNo, ct);
        return await ReadPurchaseReturnItemQuoteAsync(cn, null, supplierNo, warehouseNo, itemNo, barcode, allowWithoutPurchase, ct);
    }
    /// <summary>
    /// Missing or deleted users give a null scalar, which becomes "0" and therefore false.
    /// </summary>
    private static async Task<bool> IsPurchaseReturnManagerAsync(NpgsqlConnection cn, NpgsqlTransaction? tx, long userNo, CancellationToken ct)
    {
        await using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "SELECT CASE WHEN COALESCE(MANAGER,0)=1 OR COALESCE(STATE_JARD,0)=1 THEN 1 ELSE 0 END FROM USERS WHERE US_NO=:U AND COALESCE(US_DELETE,0)=0";
        c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
        return Convert.ToInt32(await c.ExecuteScalarAsync(ct) ?? "0") == 1;
    }
    private static async Task<PurchaseReturnItemQuote> ReadPurchaseReturnItemQuoteAsync(NpgsqlConnection cn, NpgsqlTransaction? tx, long supplierNo, long warehouseNo, long itemNo, string barcode, bool allowWithoutPurchase, CancellationToken ct)
    {
        await using var c = cn.CreateCommand();
        c.Transaction = tx;
        // The cost column is the latest live purchase line of this item from this supplier (by
        // date, then invoice number); with none it falls back to T_COST times the barcode's TOTAL
        // when FREE_RETURN is 1, or to -1. Tax percent falls back to the item's TEXPERCENT, and
        // the barcode match ignores case.
        c.CommandText = """
            SELECT I.IT_NO,COALESCE(B.BAR_NO,TO_CHAR(I.IT_NO)),COALESCE(I.IT_NAME,''),COALESCE(B.TOTAL,1),
                   COALESCE((SELECT (ARRAY_AGG(COALESCE(D.COST_BEFOR_ADAD,COALESCE(D.COST_BEFOR,0)*COALESCE(B.TOTAL,1)) ORDER BY F.FS_DATE DESC,F.FS_NO DESC))[1]
                          FROM FWATIR_SALE F JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO
                         WHERE F.TYPE_OP IN(5,6) AND COALESCE(F.F_DELETE,1)=1 AND F.T_NO=:S AND D.IT_NO=I.IT_NO),
                       CASE WHEN :FREE_RETURN=1 THEN COALESCE(I.T_COST,0)*COALESCE(B.TOTAL,1) ELSE -1 END),
                   COALESCE((SELECT (ARRAY_AGG(COALESCE(D.TEXPERCENT,COALESCE(I.TEXPERCENT,0)) ORDER BY F.FS_DATE DESC,F.FS_NO DESC))[1]
                          FROM FWATIR_SALE F JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO
                         WHERE F.TYPE_OP IN(5,6) AND COALESCE(F.F_DELETE,1)=1 AND F.T_NO=:S AND D.IT_NO=I.IT_NO),COALESCE(I.TEXPERCENT,0)),
                   COALESCE((SELECT SALE_NO_SUPPLY FROM POX WHERE P_NO=:P),0),COALESCE(T.T_TYPE,0)
              FROM ITEMS I JOIN BAR_ITEMS B ON B.IT_NO=I.IT_NO LEFT JOIN TASNIF T ON T.TA_NO=I.TA_NO
             WHERE I.IT_NO=:I AND UPPER(B.BAR_NO)=UPPER(:B)
            """;
        c.Parameters.Add("S", NpgsqlDbType.Bigint).Value = supplierNo;
        c.Parameters.Add("FREE_RETURN", NpgsqlDbType.Integer).Value = allowWithoutPurchase ? 1 : 0;
        c.Parameters.Add("P", NpgsqlDbType.Bigint).Value = warehouseNo;
        c.Parameters.Add("I", NpgsqlDbType.Bigint).Value = itemNo;
        c.Parameters.Add("B", NpgsqlDbType.Varchar).Value = barcode;
        string foundBarcode, itemName;
        decimal factor, last, tax;
        bool allow;
        await using (var r = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct))
        {
            // No row means the barcode does not belong to the item.
            if (!await r.ReadAsync(ct)) throw new InvalidOperationException("RETURN_ITEM_NOT_FOUND");
            foundBarcode = r.GetValue(1).ToString()!;
            itemName = r.GetValue(2).ToString()!;
            // The factor is floored at 1 so the stock division below can never divide by zero.
            factor = Math.Max(1, Convert.ToDecimal(r.GetValue(3).ToString()!));
            last = Convert.ToDecimal(r.GetValue(4).ToString()!);
            tax = Convert.ToDecimal(r.GetValue(5).ToString()!);
            // Either the warehouse's SALE_NO_SUPPLY or the category's T_TYPE equal to 1 sets the
            // flag.
            allow = Convert.ToInt32(r.GetValue(6).ToString()!) == 1 || Convert.ToInt32(r.GetValue(7).ToString()!) == 1;
        }
        // A -1 cost is the SQL's marker for no purchase from this supplier while free returns are
        // not allowed.
        if (last < 0) throw new InvalidOperationException("ITEM_NOT_PURCHASED_FROM_SUPPLIER");
        var stock = await ReadCurrentStockAsync(cn, tx, itemNo, warehouseNo, ct);
        // Stock is divided into package units; stock 30 with factor 12 gives 2.5, rounded to 2
        // places, and cost to 4.
        return new PurchaseReturnItemQuote(itemNo, foundBarcode, itemName, factor, Math.Round(stock / factor, 2), Math.Round(last, 4), tax, allow);
    }
    public async Task<PurchaseResponse> PostPurchaseReturnAsync(PurchaseReturnRequest x, CancellationToken ct)
    {
        // A non-positive original number skips all the checks below and takes the
        // independent-return path.
        if (x.OriginalPurchaseNo <= 0)
            return await PostIndependentPurchaseReturnAsync(x, ct);
        // Request validation happens before any connection is opened.
        if (x.Lines.Count == 0 || x.Lines.Any(v => v.Quantity <= 0)) throw new InvalidOperationException("RETURN_LINES_REQUIRED");
        if (!x.ReturnDate.HasValue)
            throw new InvalidOperationException("RETURN_DATE_REQUIRED");
        if (string.IsNullOrWhiteSpace(x.ReturnInvoiceNo))
            throw new InvalidOperationException("RETURN_INVOICE_NO_REQUIRED");
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await using var tx = cn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            await RequireFormPermissionAsync(cn, x.UserNo, "fwatir_out", "insert", ct, tx);
            // GetReturnablePurchaseAsync is not given this connection or transaction.
            var source = await GetReturnablePurchaseAsync(x.UserNo, x.OriginalPurchaseNo, ct) ?? throw new InvalidOperationException("PURCHASE_NOT_FOUND");
            var selected = new List<PurchasePriced>();
            foreach (var xline in x.Lines)
            {
                var m = source.Lines.FirstOrDefault(v => v.ItemNo == xline.ItemNo && v.Barcode == xline.Barcode) ?? throw new InvalidOperationException("RETURN_ITEM_NOT_FOUND");
                // The second test catches split lines: with 5 remaining, request lines of 3 and 3
                // each pass alone, but their sum 6 exceeds 5 and throws.
                if (xline.Quantity > m.RemainingQuantity
                    || x.Lines.Where(v => v.ItemNo == xline.ItemNo && v.Barcode == xline.Barcode).Sum(v => v.Quantity)
                       > source.Lines.Where(v => v.ItemNo == xline.ItemNo && v.Barcode == xline.Barcode).Sum(v => v.RemainingQuantity))
                    throw new InvalidOperationException("RETURN_QUANTITY_EXCEEDED");
                // Cost, tax percent and expiry come from the original purchase, not the request; 3
                // units at 10.5 and 15% give Before 31.5 and Tax 4.725.
                selected.Add(new PurchasePriced(new PurchaseLine(m.ItemNo, m.Barcode, xline.Quantity, m.CostBeforeTax, m.TaxPercent, m.ExpiryDate), m.ItemName, m.UnitFactor, 0, 0, Math.Round(xline.Quantity * m.CostBeforeTax, 4), Math.Round(xline.Quantity * m.CostBeforeTax * m.TaxPercent / 100, 4)));
            }
            // Line amounts carry 4 decimals; only the invoice totals are rounded to 2.
            var net = Math.Round(selected.Sum(v => v.Before), 2);
            var tax = Math.Round(selected.Sum(v => v.Tax), 2);
            // Payment type 5 maps to return type 7, every other type to 8; these are the types the
            // delete path treats as returns.
            var type = source.PaymentType == 5 ? 7 : 8;
            // The request's activity wins; the original purchase's activity is used only when it
            // is null.
            var context = await PurchaseContext(cn, tx, x.UserNo, source.SupplierNo, source.WarehouseNo, ct, x.ActivityNo ?? source.ActivityNo);
            if (source.PaymentType == 5)
            {
                // A return of a type-5 purchase needs a positive cash account, which is also
                // checked with ValidatePaymentAccount.
                if ((x.CashAccountNo ?? 0) <= 0) throw new InvalidOperationException("RETURN_CASH_ACCOUNT_REQUIRED");
                await ValidatePaymentAccount(cn, tx, x.CashAccountNo!.Value, ct);
            }
            // The invoice number and sequence are taken inside this transaction, after all
            // validation has passed.
            var (fs, seq) = await NextPurchaseNumbers(cn, tx, type, context.Activity, ct);
            await using (var c = cn.CreateCommand())
            {
                c.Transaction = tx;
                // The header is written live (F_DELETE=1), dated with the truncated return date,
                // and REF_BACK stores the original number as text for the return lookup used by
                // deletes.
                c.CommandText = """
                    INSERT INTO FWATIR_SALE(FS_NO,FS_DATE,FS_DATETIME,T_NO,CUST_NAME,TYPE_OP,TIME,F_DELETE,P_NO,TW_NO,US_NO,USER_NO,F_POX,ACT_NO,CASH,AMOUNT,NETTAX,REF_BACK,UUIDSERIAL,SERIALOUT,CONFIRM,COMMITED_BUY,NOTES) VALUES(:F,TRUNC(:RD),CURRENT_TIMESTAMP,:T,:N,:OP,TO_CHAR(CURRENT_TIMESTAMP,'HH24:MI:SS'),1,:PN,:TW,:U,:U,:P,:A,:CASH,:AM,:TX,:REF,:ID,:SER,1,:STATE,:NOTE)
                    """;
                c.Parameters.Add("F", NpgsqlDbType.Bigint).Value = fs;
                c.Parameters.Add("RD", NpgsqlDbType.Timestamp).Value = x.ReturnDate.Value.Date;
                c.Parameters.Add("T", NpgsqlDbType.Bigint).Value = source.SupplierNo;
                c.Parameters.Add("N", NpgsqlDbType.Varchar).Value = source.SupplierName;
                c.Parameters.Add("OP", NpgsqlDbType.Integer).Value = type;
                c.Parameters.Add("PN", NpgsqlDbType.Varchar).Value = x.ReturnInvoiceNo.Trim();
                c.Parameters.Add("TW", NpgsqlDbType.Bigint).Value = seq;
                c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = x.UserNo;
                c.Parameters.Add("P", NpgsqlDbType.Bigint).Value = source.WarehouseNo;
                c.Parameters.Add("A", NpgsqlDbType.Bigint).Value = context.Activity;
                // Only a type-7 return records the full net plus tax as cash; type 8 records zero.
                c.Parameters.Add("CASH", NpgsqlDbType.Numeric).Value = type == 7 ? net + tax : 0m;
                c.Parameters.Add("AM", NpgsqlDbType.Numeric).Value = net;
                c.Parameters.Add("TX", NpgsqlDbType.Numeric).Value = tax;
                c.Parameters.Add("REF", NpgsqlDbType.Varchar).Value = x.OriginalPurchaseNo.ToString();
                c.Parameters.Add("ID", NpgsqlDbType.Varchar).Value = x.RequestId;
                c.Parameters.Add("SER", NpgsqlDbType.Bigint).Value = seq;
                c.Parameters.Add("STATE", NpgsqlDbType.Integer).Value = x.Confirmed ? 1 : 0;
                // Null notes are sent as DBNull so the column stores NULL.
                c.Parameters.Add("NOTE", NpgsqlDbType.Varchar).Value = (object?)x.Notes ?? DBNull.Value;
                await c.ExecuteNonQueryAsync(ct);
            }
            await InsertPurchaseDetails(cn, tx, fs, selected, context.Activity, ct);
            // Unconfirmed returns get no journal entry; confirmed ones credit the request's cash
            // account for type-5 purchases and the context's cash account otherwise.
            if (x.Confirmed) await PostPurchaseEntry(cn, tx, fs, seq, context.Activity, type, source.SupplierNo, source.PaymentType == 5 ? x.CashAccountNo!.Value : context.Cash, net, tax, true, ct);
            await tx.CommitAsync(ct);
            // The response repeats the rounded net and tax and their sum as the invoice total.
            return new PurchaseResponse(fs, seq, x.ReturnDate.Value.Date, net, tax, net + tax);
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }
}
