/*
 * Records supplier purchases: it creates a purchase, switches one between confirmed and
 * unconfirmed, and rewrites an existing one, each inside a single PostgreSQL transaction that is
 * rolled back and rethrown on any failure. Every method first checks the user's permission on the
 * fwatir_in form. It then works on the FWATIR_SALE header row and its TAFASIL_SALE detail lines,
 * and recalculates average costs for the affected items. When the purchase is confirmed, it posts
 * an accounting entry. Before committing, each method verifies the entry state and, when
 * confirmed, the settlement account, so a mismatch undoes the whole change.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;
using System.Text.Json;
using QRCoder;
using System.Security.Cryptography;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Returns the stored response instead of inserting again when RequestId was already used.
    /// Otherwise it prices the lines, allocates numbers, writes the header before the details, and
    /// posts an entry only if the request is confirmed.
    /// </summary>
    public async Task<PurchaseResponse> PostPurchaseAsync(PurchaseRequest x, CancellationToken ct)
    {
        // Input is rejected before any connection opens. Payment type must be 5 or 6, and type 5
        // also needs a positive CashAccountNo. There must be at least one line, and each line
        // needs quantity above zero, non-negative cost, and discount and tax percentages within
        // 0..100.
        if (x.SupplierNo <= 0 || x.WarehouseNo <= 0 || !x.SupplierInvoiceDate.HasValue || x.PaymentType is not (5 or 6) || (x.PaymentType == 5 && (x.CashAccountNo ?? 0) <= 0) || x.Lines.Count == 0 || x.Lines.Any(v => v.Quantity <= 0 || v.CostBeforeTax < 0 || v.DiscountPercent < 0 || v.DiscountPercent > 100 || v.TaxPercent < 0 || v.TaxPercent > 100)) throw new InvalidOperationException("PURCHASE_FIELDS_REQUIRED");
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        await using var tx = cn.BeginTransaction(IsolationLevel.ReadCommitted);
        try
        {
            // Permission is checked inside the transaction, before any read or write on purchase
            // data.
            await RequireFormPermissionAsync(cn, x.UserNo, "fwatir_in", "insert", ct, tx);
            var dup = await ExistingPurchase(cn, tx, x.RequestId, ct);
            // A duplicate request rolls back the otherwise empty transaction and returns the
            // earlier purchase unchanged.
            if (dup is not null) { await tx.RollbackAsync(ct); return dup; }
            // The context supplies the activity number, the supplier name stored on the header and
            // the default account used when payment type is 6.
            var context = await PurchaseContext(cn, tx, x.UserNo, x.SupplierNo, x.WarehouseNo, ct, x.ActivityNo);
            if (x.PaymentType == 5)
            {
                await using var pay = cn.CreateCommand(); pay.Transaction = tx;
                // The cash account is accepted only when its parent in ACC_TREE is one of the two
                // listed parents; a count of zero aborts with PAYMENT_ACCOUNT_NOT_ALLOWED.
                pay.CommandText = "SELECT COUNT(*) FROM ACC_TREE WHERE ACC_NO=:N AND PARENT_ACC IN(102001,102003)";
                pay.Parameters.Add("N", NpgsqlDbType.Bigint).Value = x.CashAccountNo!.Value;
                var ok = await pay.ExecuteScalarAsync(ct); if (Convert.ToInt32(ok) == 0) throw new InvalidOperationException("PAYMENT_ACCOUNT_NOT_ALLOWED");
            }
            var details = await PricePurchaseLines(cn, tx, x.Lines, x.WarehouseNo, context.Activity, ct);
            // Net and tax are rounded separately and their sum is rounded again. For example, line
            // amounts 10.005 and 5.004 give net 15.01.
            var net = Math.Round(details.Sum(v => v.Before), 2); var tax = Math.Round(details.Sum(v => v.Tax), 2); var total = Math.Round(net + tax, 2);
            // The header key fs and the per-series sequence seq are allocated here, within the
            // same transaction, from the payment type and activity.
            var (fs, seq) = await NextPurchaseNumbers(cn, tx, x.PaymentType, context.Activity, ct);
            await using (var insert = cn.CreateCommand()) {
                insert.Transaction = tx;
                // F_DELETE starts at 1, which is the value the status and update methods require
                // when they look the row up again.
                insert.CommandText = "INSERT INTO FWATIR_SALE(FS_NO,FS_DATE,P_DATE,FS_DATETIME,T_NO,CUST_NAME,TYPE_OP,TIME,F_DELETE,P_NO,TW_NO,US_NO,USER_NO,T_POX,ACT_NO,NOTES,CASH,AMOUNT,NETTAX,UUIDSERIAL,SERIALIN,COMMITED_BUY) VALUES(:F,TRUNC(:PD),TRUNC(:PD),CURRENT_TIMESTAMP,:T,:N,:OP,TO_CHAR(CURRENT_TIMESTAMP,'HH24:MI:SS'),1,:PN,:TW,:U,:U,:P,:A,:NOTE,:CASH,:AM,:TX,:ID,:SER,:CONFIRM)";
                // P_NO falls back to the sequence text when no reference number is given. CASH
                // carries the full total only for payment type 5 and is zero for type 6.
                insert.Parameters.Add("F", NpgsqlDbType.Bigint).Value = fs; insert.Parameters.Add("PD", NpgsqlDbType.Timestamp).Value = x.SupplierInvoiceDate.Value.Date; insert.Parameters.Add("T", NpgsqlDbType.Bigint).Value = x.SupplierNo; insert.Parameters.Add("N", NpgsqlDbType.Varchar).Value = context.SupplierName; insert.Parameters.Add("OP", NpgsqlDbType.Integer).Value = (int)x.PaymentType; insert.Parameters.Add("PN", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(x.ReferenceNo) ? seq.ToString() : x.ReferenceNo.Trim(); insert.Parameters.Add("TW", NpgsqlDbType.Bigint).Value = seq; insert.Parameters.Add("U", NpgsqlDbType.Bigint).Value = x.UserNo; insert.Parameters.Add("P", NpgsqlDbType.Bigint).Value = x.WarehouseNo; insert.Parameters.Add("A", NpgsqlDbType.Bigint).Value = context.Activity; insert.Parameters.Add("NOTE", NpgsqlDbType.Varchar).Value = (object?)x.Notes ?? DBNull.Value; insert.Parameters.Add("CASH", NpgsqlDbType.Numeric).Value = x.PaymentType == 5 ? total : 0m; insert.Parameters.Add("AM", NpgsqlDbType.Numeric).Value = net; insert.Parameters.Add("TX", NpgsqlDbType.Numeric).Value = tax; insert.Parameters.Add("ID", NpgsqlDbType.Varchar).Value = x.RequestId; insert.Parameters.Add("SER", NpgsqlDbType.Bigint).Value = seq; insert.Parameters.Add("CONFIRM", NpgsqlDbType.Integer).Value = x.Confirmed ? 1 : 0; await insert.ExecuteNonQueryAsync(ct); }
            // Details need the header key fs, so they are inserted only after the header row
            // exists.
            await InsertPurchaseDetails(cn, tx, fs, details, context.Activity, ct);
            // Average costs are recalculated after the new lines are inserted, so these quantities
            // and costs are included.
            await RecalculateItemAverageCosts(cn, tx, details.Select(v => v.Line.ItemNo), ct);
            // The posting account is the request's cash account for type 5 and the context account
            // for type 6.
            if (x.Confirmed) await PostPurchaseEntry(cn, tx, fs, seq, context.Activity, x.PaymentType, x.SupplierNo, x.PaymentType == 5 ? x.CashAccountNo!.Value : context.Cash, net, tax, false, ct);
            // This runs for unconfirmed purchases too, so the entry state is checked against the
            // confirmed flag either way.
            await VerifyPurchaseEntryState(cn, tx, fs, x.Confirmed, ct);
            // Settlement is checked against the cash account for type 5 or the supplier for type
            // 6, using the rounded total.
            if (x.Confirmed) await VerifyPurchaseSettlementAccount(cn, tx, fs, x.PaymentType == 5 ? x.CashAccountNo!.Value : x.SupplierNo, total, ct);
            await tx.CommitAsync(ct);
            return new PurchaseResponse(fs, seq, x.SupplierInvoiceDate.Value.Date, net, tax, total);
        } catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>
    /// Reposts or removes the accounting entry for an existing purchase and stores the new
    /// confirmed flag. Header amounts and lines stay as stored; only P_NO may change.
    /// </summary>
    public async Task SetPurchaseStatusAsync(long purchaseNo, PurchaseStatusRequest x, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        // Serializable isolation together with the row lock below keeps concurrent status changes
        // on the same purchase from interleaving.
        await using var tx = cn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            await RequireFormPermissionAsync(cn, x.UserNo, "fwatir_in", "update", ct, tx);
            // Item numbers are read before anything changes so their average costs can be
            // recalculated at the end.
            var affectedItems = await PurchaseItemNumbers(cn, tx, purchaseNo, ct);
            await using var h = cn.CreateCommand(); h.Transaction = tx;
            // Only purchase rows of type 5 or 6 with BOXIN null and F_DELETE 1 (or null) qualify.
            // FOR UPDATE locks the row until commit.
            h.CommandText = "SELECT TYPE_OP,T_NO,COALESCE(TW_NO,0),COALESCE(ACT_NO,1),COALESCE(AMOUNT,0),COALESCE(NETTAX,0),COALESCE(COMMITED_BUY,0) FROM FWATIR_SALE WHERE FS_NO=:F AND TYPE_OP IN(5,6) AND BOXIN IS NULL AND COALESCE(F_DELETE,1)=1 FOR UPDATE";
            h.Parameters.Add("F", NpgsqlDbType.Bigint).Value = purchaseNo;
            await using var r = await h.ExecuteReaderAsync(CommandBehavior.SingleRow, ct); if (!await r.ReadAsync(ct)) throw new InvalidOperationException("PURCHASE_NOT_FOUND");
            // Each value is converted through its string form. The reader is disposed here because
            // the connection must be free of an open reader before the next command runs.
            var type = Convert.ToInt32(r.GetValue(0).ToString()); var supplier = Convert.ToInt64(r.GetValue(1).ToString()); var sequence = Convert.ToInt64(r.GetValue(2).ToString()); var act = Convert.ToInt64(r.GetValue(3).ToString()); var net = Convert.ToDecimal(r.GetValue(4).ToString()); var tax = Convert.ToDecimal(r.GetValue(5).ToString()); var old = Convert.ToInt32(r.GetValue(6).ToString()) == 1; await r.DisposeAsync();
            // A blank reference number leaves the stored P_NO as it is.
            if (!string.IsNullOrWhiteSpace(x.ReferenceNo)) { await using var sa = cn.CreateCommand(); sa.Transaction = tx; sa.CommandText = "UPDATE FWATIR_SALE SET P_NO=:PN WHERE FS_NO=:F"; sa.Parameters.Add("PN", NpgsqlDbType.Varchar).Value = x.ReferenceNo.Trim(); sa.Parameters.Add("F", NpgsqlDbType.Bigint).Value = purchaseNo; await sa.ExecuteNonQueryAsync(ct); }
            // The existing entry is always removed first. Unconfirming leaves no entry, and
            // confirming posts a fresh one.
            await DeletePurchaseEntry(cn, tx, purchaseNo, ct);
            var settlementAccount = supplier;
            if (x.Confirmed)
            {
                var cash = x.CashAccountNo ?? 0L;
                // For type 5 without a cash account, the user's HISAB_NO is used. A missing user
                // row converts to 0, which then fails the check on the next line.
                if (type == 5 && cash <= 0) { await using var ha = cn.CreateCommand(); ha.Transaction = tx; ha.CommandText = "SELECT COALESCE(HISAB_NO,0) FROM USERS WHERE US_NO=:U"; ha.Parameters.Add("U", NpgsqlDbType.Bigint).Value = x.UserNo; var user = await ha.ExecuteScalarAsync(ct); cash = Convert.ToInt64(user?.ToString()); }
                // Confirming a type 5 purchase needs a cash account under one of the allowed
                // parents; otherwise the transaction aborts with
                // PAYMENT_ACCOUNT_REQUIRED_TO_CONFIRM.
                if (type == 5) { await using var ca = cn.CreateCommand(); ca.Transaction = tx; ca.CommandText = "SELECT COUNT(*) FROM ACC_TREE WHERE ACC_NO=:N AND PARENT_ACC IN(102001,102003)"; ca.Parameters.Add("N", NpgsqlDbType.Bigint).Value = cash; var ok = await ca.ExecuteScalarAsync(ct); if (Convert.ToInt32(ok) == 0) throw new InvalidOperationException("PAYMENT_ACCOUNT_REQUIRED_TO_CONFIRM"); }
                settlementAccount = type == 5 ? cash : supplier;
                // Posts using the stored net and tax, so the entry matches the header amounts.
                await PostPurchaseEntry(cn, tx, purchaseNo, sequence, act, type, supplier, cash, net, tax, false, ct);
            }
            // The flag is written whether confirming or unconfirming, and after the entry step, so
            // it never changes if posting fails.
            await using (var u = cn.CreateCommand()) { u.Transaction = tx; u.CommandText = "UPDATE FWATIR_SALE SET COMMITED_BUY=:S WHERE FS_NO=:F"; u.Parameters.Add("S", NpgsqlDbType.Integer).Value = x.Confirmed ? 1 : 0; u.Parameters.Add("F", NpgsqlDbType.Bigint).Value = purchaseNo; await u.ExecuteNonQueryAsync(ct); }
            await RecalculateItemAverageCosts(cn, tx, affectedItems, ct);
            await VerifyPurchaseEntryState(cn, tx, purchaseNo, x.Confirmed, ct);
            // The expected settlement amount is the stored net plus tax.
            if (x.Confirmed) await VerifyPurchaseSettlementAccount(cn, tx, purchaseNo, settlementAccount, net + tax, ct);
            await tx.CommitAsync(ct);
        } catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>
    /// Replaces the header fields and all detail lines of an existing purchase. It keeps its number
    /// and sequence and reposts the entry when confirmed.
    /// </summary>
    public async Task<PurchaseResponse> UpdatePurchaseAsync(long purchaseNo, PurchaseRequest x, CancellationToken ct)
    {
        // Same validation as for a new purchase.
        if (x.SupplierNo <= 0 || x.WarehouseNo <= 0 || !x.SupplierInvoiceDate.HasValue || x.PaymentType is not (5 or 6) || (x.PaymentType == 5 && (x.CashAccountNo ?? 0) <= 0) || x.Lines.Count == 0 || x.Lines.Any(v => v.Quantity <= 0 || v.CostBeforeTax < 0 || v.DiscountPercent < 0 || v.DiscountPercent > 100 || v.TaxPercent < 0 || v.TaxPercent > 100)) throw new InvalidOperationException("PURCHASE_FIELDS_REQUIRED");
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        await using var tx = cn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            await RequireFormPermissionAsync(cn, x.UserNo, "fwatir_in", "update", ct, tx);
            // This check runs before any read or write of the purchase below.
            await EnsurePurchaseHasNoReturns(cn, tx, purchaseNo, ct);
            // Old and new item numbers are merged so items dropped from the purchase also get
            // their averages recalculated. For example, old items {1,2} and new items {2,3} give
            // {1,2,3}.
            var affectedItems = await PurchaseItemNumbers(cn, tx, purchaseNo, ct); affectedItems.UnionWith(x.Lines.Select(v => v.ItemNo));
            await using var lockRow = cn.CreateCommand(); lockRow.Transaction = tx;
            lockRow.CommandText = "SELECT COALESCE(TW_NO,0) FROM FWATIR_SALE WHERE FS_NO=:F AND TYPE_OP IN(5,6) AND BOXIN IS NULL AND COALESCE(F_DELETE,1)=1 FOR UPDATE";
            lockRow.Parameters.Add("F", NpgsqlDbType.Bigint).Value = purchaseNo;
            // ExecuteScalarAsync yields null when no row matches the filters, which becomes
            // PURCHASE_NOT_FOUND.
            var sequenceValue = await lockRow.ExecuteScalarAsync(ct) ?? throw new InvalidOperationException("PURCHASE_NOT_FOUND");
            var sequence = Convert.ToInt64(sequenceValue.ToString());
            var context = await PurchaseContext(cn, tx, x.UserNo, x.SupplierNo, x.WarehouseNo, ct, x.ActivityNo);
            if (x.PaymentType == 5)
            {
                await using var pay = cn.CreateCommand(); pay.Transaction = tx;
                pay.CommandText = "SELECT COUNT(*) FROM ACC_TREE WHERE ACC_NO=:N AND PARENT_ACC IN(102001,102003)";
                pay.Parameters.Add("N", NpgsqlDbType.Bigint).Value = x.CashAccountNo ?? 0L;
                var ok = await pay.ExecuteScalarAsync(ct); if (Convert.ToInt32(ok) == 0) throw new InvalidOperationException("PAYMENT_ACCOUNT_NOT_ALLOWED");
            }
            var details = await PricePurchaseLines(cn, tx, x.Lines, x.WarehouseNo, context.Activity, ct);
            // Net and tax each have at most two decimals, so their sum is the total stored in CASH
            // and verified at the end.
            var net = Math.Round(details.Sum(v => v.Before), 2); var tax = Math.Round(details.Sum(v => v.Tax), 2); var total = net + tax;
            // The old entry and the old detail lines are deleted before the header is rewritten
            // and the new lines are inserted.
            await DeletePurchaseEntry(cn, tx, purchaseNo, ct);
            await using (var del = cn.CreateCommand()) { del.Transaction = tx; del.CommandText = "DELETE FROM TAFASIL_SALE WHERE FS_NO=:F"; del.Parameters.Add("F", NpgsqlDbType.Bigint).Value = purchaseNo; await del.ExecuteNonQueryAsync(ct); }
            await using (var headerUpdate = cn.CreateCommand()) {
                headerUpdate.Transaction = tx;
                // The WHERE clause repeats the lock query's filters. FS_NO and TW_NO are not
                // changed, so the purchase keeps its number and sequence.
                headerUpdate.CommandText = "UPDATE FWATIR_SALE SET FS_DATE=TRUNC(:D),P_DATE=TRUNC(:D),T_NO=:T,CUST_NAME=:N,TYPE_OP=:OP,P_NO=:PN,T_POX=:P,ACT_NO=:A,NOTES=:NOTE,CASH=:CASH,AMOUNT=:AM,NETTAX=:TX,COMMITED_BUY=:CONFIRM,USER_NO=:U WHERE FS_NO=:F AND TYPE_OP IN(5,6) AND BOXIN IS NULL AND COALESCE(F_DELETE,1)=1";
                headerUpdate.Parameters.Add("D", NpgsqlDbType.Timestamp).Value = x.SupplierInvoiceDate.Value.Date; headerUpdate.Parameters.Add("T", NpgsqlDbType.Bigint).Value = x.SupplierNo; headerUpdate.Parameters.Add("N", NpgsqlDbType.Varchar).Value = context.SupplierName; headerUpdate.Parameters.Add("OP", NpgsqlDbType.Integer).Value = (int)x.PaymentType; headerUpdate.Parameters.Add("PN", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(x.ReferenceNo) ? sequence.ToString() : x.ReferenceNo.Trim(); headerUpdate.Parameters.Add("P", NpgsqlDbType.Bigint).Value = x.WarehouseNo; headerUpdate.Parameters.Add("A", NpgsqlDbType.Bigint).Value = context.Activity; headerUpdate.Parameters.Add("NOTE", NpgsqlDbType.Varchar).Value = (object?)x.Notes ?? DBNull.Value; headerUpdate.Parameters.Add("CASH", NpgsqlDbType.Numeric).Value = x.PaymentType == 5 ? total : 0m; headerUpdate.Parameters.Add("AM", NpgsqlDbType.Numeric).Value = net; headerUpdate.Parameters.Add("TX", NpgsqlDbType.Numeric).Value = tax; headerUpdate.Parameters.Add("CONFIRM", NpgsqlDbType.Integer).Value = x.Confirmed ? 1 : 0; headerUpdate.Parameters.Add("U", NpgsqlDbType.Bigint).Value = x.UserNo; headerUpdate.Parameters.Add("F", NpgsqlDbType.Bigint).Value = purchaseNo;
                // Any affected-row count other than one aborts the transaction.
                var changed = await headerUpdate.ExecuteNonQueryAsync(ct); if (changed != 1) throw new InvalidOperationException("PURCHASE_NOT_FOUND");
            }
            await InsertPurchaseDetails(cn, tx, purchaseNo, details, context.Activity, ct);
            // Runs after the new details are inserted, so the recalculation sees the final lines
            // for every affected item.
            await RecalculateItemAverageCosts(cn, tx, affectedItems, ct);
            // The entry is rebuilt from the new amounts only when confirmed; otherwise the
            // purchase is left without one.
            if (x.Confirmed) await PostPurchaseEntry(cn, tx, purchaseNo, sequence, context.Activity, x.PaymentType, x.SupplierNo, x.PaymentType == 5 ? x.CashAccountNo!.Value : context.Cash, net, tax, false, ct);
            await VerifyPurchaseEntryState(cn, tx, purchaseNo, x.Confirmed, ct);
            if (x.Confirmed) await VerifyPurchaseSettlementAccount(cn, tx, purchaseNo, x.PaymentType == 5 ? x.CashAccountNo!.Value : x.SupplierNo, total, ct);
            await tx.CommitAsync(ct);
            return new PurchaseResponse(purchaseNo, sequence, x.SupplierInvoiceDate.Value.Date, net, tax, total);
        } catch { await tx.RollbackAsync(ct); throw; }
    }
}
