/*
 * Posts an opening-inventory purchase document inside one serializable transaction. It validates
 * the request, checks the user's insert permission and resolves the user's ACT_NO and the
 * warehouse. A first pass prices every line, so the header totals are known before a FWATIR_SALE
 * header and its TAFASIL_SALE rows are inserted and each item's average cost is recomputed. When
 * the warehouse's GRANT_KAID is 1 it also writes a balanced journal voucher. Every command shares
 * the same connection and transaction, and any exception rolls all of it back before rethrowing.
 */
using System.Data;
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<OpeningInventoryResponse> PostOpeningInventoryAsync(OpeningInventoryRequest x, CancellationToken ct)
    {
        // The whole request is rejected before any connection opens: payment type must be 5 or 6,
        // and any line with a non-positive quantity or a negative cost or tax percent fails it.
        if (x.WarehouseNo <= 0 || x.PaymentType is not (5 or 6) || x.Lines.Count == 0 || x.Lines.Any(v => v.Quantity <= 0 || v.CostBeforeTax < 0 || v.TaxPercent < 0)) throw new InvalidOperationException("OPENING_INVENTORY_FIELDS_REQUIRED");
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // The MAX+1 numbering and the stock-based average cost below read rows that concurrent
        // posts also change; Serializable makes overlapping transactions fail rather than
        // interleave.
        await using var tx = cn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // The permission check runs inside the transaction, before any write.
            await RequireFormPermissionAsync(cn, x.UserNo, "fwatir_in_first", "insert", ct, tx);
            var date = DateTime.Today; long act;
            // A user row with a null ACT_NO falls back to 1; only a missing user row throws.
            await using (var c = cn.CreateCommand()) { c.Transaction = tx; c.CommandText = "SELECT COALESCE(U.ACT_NO,1) FROM USERS U WHERE U.US_NO=:U"; c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = x.UserNo; var o = await c.ExecuteScalarAsync(ct); if (o is null or DBNull) throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND"); act = Convert.ToInt64(o.ToString()); }
            await using (var c = cn.CreateCommand()) { c.Transaction = tx; c.CommandText = "SELECT COUNT(*) FROM POX WHERE P_NO=:P"; c.Parameters.Add("P", NpgsqlDbType.Bigint).Value = x.WarehouseNo; if (Convert.ToInt32(await c.ExecuteScalarAsync(ct)) == 0) throw new InvalidOperationException("WAREHOUSE_NOT_FOUND"); }
            // Per-line results from the first pass; the second pass writes them unchanged.
            var rows = new List<(OpeningInventoryLine Line, string Unit, decimal Rate, decimal BaseCost, long ItemAccount, decimal BaseQty, decimal Amount, decimal Tax, decimal OldStock, decimal OldCost)>();
            foreach (var line in x.Lines)
            {
                string unit; decimal rate; long account; decimal oldCost;
                await using (var a = cn.CreateCommand())
                {
                    // The third column echoes the act parameter back, so ItemAccount equals the
                    // user's ACT_NO for every row; the barcode is matched case-insensitively and
                    // B.TOTAL becomes the unit-to-base conversion rate.
                    a.Transaction = tx; a.CommandText = "SELECT COALESCE(I.IT_NAME,''),COALESCE(B.TOTAL,1),:A,COALESCE(I.T_COST,0) FROM ITEMS I JOIN BAR_ITEMS B ON B.IT_NO=I.IT_NO WHERE I.IT_NO=:I AND UPPER(B.BAR_NO)=UPPER(:B)"; a.Parameters.Add("A", NpgsqlDbType.Bigint).Value = act; a.Parameters.Add("I", NpgsqlDbType.Bigint).Value = line.ItemNo; a.Parameters.Add("B", NpgsqlDbType.Varchar).Value = line.Barcode;
                    await using var r = await a.ExecuteReaderAsync(CommandBehavior.SingleRow, ct); if (!await r.ReadAsync(ct)) throw new InvalidOperationException($"OPENING_ITEM_NOT_FOUND:{line.ItemNo}");
                    unit = r.GetValue(0).ToString() ?? ""; rate = Convert.ToDecimal(r.GetValue(1).ToString()); account = Convert.ToInt64(r.GetValue(2).ToString()); oldCost = Convert.ToDecimal(r.GetValue(3).ToString());
                }
                // A non-positive rate is forced to 1 so the BaseCost division below cannot divide
                // by zero.
                if (rate <= 0) rate = 1;
                // Stock is read before this post inserts any rows, so it excludes the quantities
                // being posted.
                var oldStock = await ReadCurrentStockAsync(cn, tx, line.ItemNo, x.WarehouseNo, ct);
                // Example: Quantity 3, rate 12, cost 24, tax 15% gives baseQty 36, amount 72 and
                // tax 10.8.
                var baseQty = Math.Round(line.Quantity * rate, 6); var amount = Math.Round(line.Quantity * line.CostBeforeTax, 4); var tax = Math.Round(amount * line.TaxPercent / 100m, 4);
                // BaseCost is the cost per base unit: 24 / 12 = 2 in the example above.
                rows.Add((line, unit, rate, Math.Round(line.CostBeforeTax / rate, 4), account, baseQty, amount, tax, oldStock, oldCost));
            }
            // Line values keep 4 decimals and are rounded to 2 only after summing.
            var invoiceAmount = Math.Round(rows.Sum(v => v.Amount), 2);
            var invoiceTax = Math.Round(rows.Sum(v => v.Tax), 2);
            var invoiceTotal = Math.Round(invoiceAmount + invoiceTax, 2);
            long fs; await using (var c = cn.CreateCommand()) { c.Transaction = tx; c.CommandText = "SELECT nextval('fwatir_sale_fs_no') FROM DUAL"; fs = Convert.ToInt64(await c.ExecuteScalarAsync(ct)); }
            // TW_NO counts per payment type, calendar year of today and ACT_NO, starting at 1 when
            // no row matches.
            long no; await using (var c = cn.CreateCommand()) { c.Transaction = tx; c.CommandText = "SELECT COALESCE(MAX(TW_NO),0)+1 FROM FWATIR_SALE WHERE TYPE_OP=:T AND EXTRACT(YEAR FROM FS_DATE)=EXTRACT(YEAR FROM :D) AND ACT_NO=:A"; c.Parameters.Add("T", NpgsqlDbType.Integer).Value = x.PaymentType; c.Parameters.Add("D", NpgsqlDbType.Timestamp).Value = date; c.Parameters.Add("A", NpgsqlDbType.Bigint).Value = act; var v = await c.ExecuteScalarAsync(ct); no = Convert.ToInt64(v); }
            // REF falls back to the TW_NO as text; CASH carries the full total only for payment
            // type 5 and is 0 for type 6.
            await using (var c = cn.CreateCommand()) { c.Transaction = tx; c.CommandText = "INSERT INTO FWATIR_SALE(FS_NO,FS_DATE,FS_DATETIME,TYPE_OP,TW_NO,P_NO,CUST_NAME,T_POX,F_DELETE,US_NO,USER_NO,ACT_NO,NOTES,CASH,AMOUNT,NETTAX,CONFIRM) VALUES(:F,:D,CURRENT_TIMESTAMP,:T,:TW,:R,:S,:P,1,:U,:U,:A,:N,:C,:AM,:TX,1)"; c.Parameters.Add("F", NpgsqlDbType.Bigint).Value = fs; c.Parameters.Add("D", NpgsqlDbType.Timestamp).Value = date; c.Parameters.Add("T", NpgsqlDbType.Integer).Value = x.PaymentType; c.Parameters.Add("TW", NpgsqlDbType.Bigint).Value = no; c.Parameters.Add("R", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(x.ReferenceNo) ? no.ToString() : x.ReferenceNo.Trim(); c.Parameters.Add("S", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(x.SupplierName) ? DBNull.Value : x.SupplierName.Trim(); c.Parameters.Add("P", NpgsqlDbType.Bigint).Value = x.WarehouseNo; c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = x.UserNo; c.Parameters.Add("A", NpgsqlDbType.Bigint).Value = act; c.Parameters.Add("N", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(x.Notes) ? DBNull.Value : x.Notes.Trim(); c.Parameters.Add("C", NpgsqlDbType.Numeric).Value = x.PaymentType == 5 ? invoiceTotal : 0m; c.Parameters.Add("AM", NpgsqlDbType.Numeric).Value = invoiceAmount; c.Parameters.Add("TX", NpgsqlDbType.Numeric).Value = invoiceTax; await c.ExecuteNonQueryAsync(ct); }
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                await using (var d = cn.CreateCommand())
                {
                    // M is the 1-based line order; TOTAL stores the base quantity while ADAD keeps
                    // the entered quantity, and all three cost columns get the per-base-unit cost;
                    // expiry keeps only the date part.
                    d.Transaction = tx; d.CommandText = "INSERT INTO TAFASIL_SALE(FS_NO,IT_NO,IT_NAME,TOTAL,COST_BEFOR,M,T_COST,P_COST,BARCODE,ACT_NO,TEX,TEXPERCENT,ADAD,EXP_DATE) VALUES(:F,:I,:N,:Q,:CB,:M,:TC,:PC,:B,:A,:TX,:TP,:AD,:EX)"; d.Parameters.Add("F", NpgsqlDbType.Bigint).Value = fs; d.Parameters.Add("I", NpgsqlDbType.Bigint).Value = row.Line.ItemNo; d.Parameters.Add("N", NpgsqlDbType.Varchar).Value = row.Unit; d.Parameters.Add("Q", NpgsqlDbType.Numeric).Value = row.BaseQty; d.Parameters.Add("CB", NpgsqlDbType.Numeric).Value = row.BaseCost; d.Parameters.Add("M", NpgsqlDbType.Integer).Value = i + 1; d.Parameters.Add("TC", NpgsqlDbType.Numeric).Value = row.BaseCost; d.Parameters.Add("PC", NpgsqlDbType.Numeric).Value = row.BaseCost; d.Parameters.Add("B", NpgsqlDbType.Varchar).Value = row.Line.Barcode; d.Parameters.Add("A", NpgsqlDbType.Bigint).Value = row.ItemAccount; d.Parameters.Add("TX", NpgsqlDbType.Numeric).Value = row.Tax; d.Parameters.Add("TP", NpgsqlDbType.Numeric).Value = row.Line.TaxPercent; d.Parameters.Add("AD", NpgsqlDbType.Numeric).Value = row.Line.Quantity; d.Parameters.Add("EX", NpgsqlDbType.Timestamp).Value = row.Line.ExpiryDate.HasValue ? row.Line.ExpiryDate.Value.Date : DBNull.Value; await d.ExecuteNonQueryAsync(ct);
                    // Weighted average: old stock 10 at 3 plus 36 at 2 gives (30 + 72) / 46 =
                    // 2.2174; with zero or negative old stock the new cost replaces the old one.
                    // For an item listed twice, both rows use the same first-pass snapshot, so the
                    // later row's value remains.
                    var avg = row.OldStock > 0 ? Math.Round((row.OldStock * row.OldCost + row.BaseQty * row.BaseCost) / (row.OldStock + row.BaseQty), 4) : row.BaseCost;
                    await using (var u = cn.CreateCommand()) { u.Transaction = tx; u.CommandText = "UPDATE ITEMS SET T_COST=:C,T_COST1=:C WHERE IT_NO=:I"; u.Parameters.Add("C", NpgsqlDbType.Numeric).Value = avg; u.Parameters.Add("I", NpgsqlDbType.Bigint).Value = row.Line.ItemNo; await u.ExecuteNonQueryAsync(ct); }
                }
            }
            bool grant;
            // A null flag reads as 0; only exactly 1 turns on the voucher.
            await using (var c = cn.CreateCommand()) { c.Transaction = tx; c.CommandText = "SELECT COALESCE(GRANT_KAID,0) FROM POX WHERE P_NO=:P"; c.Parameters.Add("P", NpgsqlDbType.Bigint).Value = x.WarehouseNo; grant = Convert.ToInt32((await c.ExecuteScalarAsync(ct))?.ToString()) == 1; }
            if (grant)
            {
                long inventoryAccount, capitalAccount;
                await using (var cfg = cn.CreateCommand())
                {
                    // The F_NO = 3 setup row supplies the debit (MADIN) and credit (DAIN)
                    // accounts; without it the whole post rolls back.
                    cfg.Transaction = tx; cfg.CommandText = "SELECT COALESCE(MADIN,0),COALESCE(DAIN,0) FROM INIT_FWATIR_SALE_BUY WHERE F_NO=3 LIMIT 1"; await using var cr = await cfg.ExecuteReaderAsync(CommandBehavior.SingleRow, ct); if (!await cr.ReadAsync(ct)) throw new InvalidOperationException("OPENING_ACCOUNT_SETUP_MISSING"); inventoryAccount = Convert.ToInt64(cr.GetValue(0).ToString()); capitalAccount = Convert.ToInt64(cr.GetValue(1).ToString());
                }
                long key; await using (var k = cn.CreateCommand()) { k.Transaction = tx; k.CommandText = "SELECT nextval('parent_kaid_k_no') FROM DUAL"; key = Convert.ToInt64(await k.ExecuteScalarAsync(ct)); }
                // The voucher note embeds the document's TW_NO.
                var note = $"جرد مخزون أول المدة رقم {no}";
                // The local function binds the connection, transaction, voucher key and token, so
                // each call passes only the account, amounts and order.
                Task WriteVoucherLineAsync(long account, decimal debit, decimal credit, int order) => WriteJournalLineAsync(cn, tx, key, account, debit, credit, order, ct);
                // K_NO_YEAR is numbered inline as MAX+1 per ACT_NO and year, and REF_NO links the
                // voucher to the FS_NO.
                await using (var c = cn.CreateCommand()) { c.Transaction = tx; c.CommandText = "INSERT INTO PARENT_KAID(K_NO,DT,NOTES,K_M,STATE_TRANFER,TYPE_KAID,K_NO_YEAR,REF_KAID_NO,REF_NO,ACT_NO) VALUES(:K,:D,:N,1,1,2,(SELECT COALESCE(MAX(K_NO_YEAR),0)+1 FROM PARENT_KAID WHERE ACT_NO=:A AND EXTRACT(YEAR FROM DT)=EXTRACT(YEAR FROM :D)),2,:R,:A)"; c.Parameters.Add("K", NpgsqlDbType.Bigint).Value = key; c.Parameters.Add("D", NpgsqlDbType.Timestamp).Value = date; c.Parameters.Add("N", NpgsqlDbType.Varchar).Value = note; c.Parameters.Add("A", NpgsqlDbType.Bigint).Value = act; c.Parameters.Add("R", NpgsqlDbType.Bigint).Value = fs; await c.ExecuteNonQueryAsync(ct); }
                // Inventory is debited with the pre-tax amount, while capital is credited with the
                // tax-inclusive total.
                await WriteVoucherLineAsync(inventoryAccount, invoiceAmount, 0m, 1);
                await WriteVoucherLineAsync(capitalAccount, 0m, invoiceTotal, 2);
                // The tax debit closes the gap so the voucher balances: 72 + 10.8 = 82.8 in the
                // example; with zero tax, amount equals total and the two lines balance on their
                // own.
                if (invoiceTax > 0)
                {
                    // The tax account comes from the INIT_TEX row with ID_NO = 5.
                    await using var tax = cn.CreateCommand(); tax.Transaction = tx; tax.CommandText = "SELECT ACC_NO FROM INIT_TEX WHERE ID_NO=5"; var taxAccount = Convert.ToInt64(await tax.ExecuteScalarAsync(ct)); await WriteVoucherLineAsync(taxAccount, invoiceTax, 0m, 3);
                }
            }
            await tx.CommitAsync(ct);
            // The response returns the internal FS_NO, the yearly TW_NO, the posting date and the
            // three rounded totals.
            return new OpeningInventoryResponse(fs, no, date, invoiceAmount, invoiceTax, invoiceTotal);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }
}
