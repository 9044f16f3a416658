/*
 * Each test builds its own freshly migrated database and drives IOracleSalesGateway through
 * sign-in, items, sales, returns, purchases, stock, vouchers, closings, reservations, quotes and
 * permission checks. It asserts both what each call returns and the rows the call leaves behind.
 * OpenShopAsync creates the Shop holder. Shop owns the database and shares one AccountSessionStore
 * with the gateway, so tokens issued by AuthenticateAsync can be validated against that same
 * store. Party and CashSale build request records with fixed defaults. Where the gateway offers no
 * reader, Shop.ScalarAsync and NumberAsync query the ledger and document tables directly with raw
 * SQL.
 */
using DalviVex.Api.Contracts;
using DalviVex.Api.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace DalviVex.Api.Tests;

// The gateway's jobs against a fresh migrated copy of the base schema, as user 1 (password 1357) of a fresh install.
public sealed class GatewayTests
{
    /// <summary>
    /// Short name passed as the cancellation argument to the gateway calls here; none of these
    /// tests ever cancels.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Holds one test's database, gateway and session store. Disposing it disposes the database,
    /// which is why each test opens it with await using.
    /// </summary>
    internal sealed class Shop : IAsyncDisposable
    {
        public required TestDatabase Database { get; init; }
        public required IOracleSalesGateway Gateway { get; init; }
        public required AccountSessionStore Sessions { get; init; }
        /// <summary>
        /// Settable because it is filled in after construction, once the item save returns its
        /// number.
        /// </summary>
        public long ItemNo { get; set; }
        /// <summary>
        /// The barcode of the item's single unit. Sales, returns, counts and transfers all name the
        /// item's unit by this value.
        /// </summary>
        public const string Barcode = "6281000000011";

        public async ValueTask DisposeAsync() => await Database.DisposeAsync();

        /// <summary>
        /// Opens a new connection on every call and sends the text as one command, so several
        /// semicolon-separated statements can go in together. The result is the first column of the
        /// first row, or null when the statements return no rows.
        /// </summary>
        public async Task<object?> ScalarAsync(string sql)
        {
            await using var cn = new NpgsqlConnection(Database.ConnectionString);
            await cn.OpenAsync();
            await using var c = new NpgsqlCommand(sql, cn);
            return await c.ExecuteScalarAsync();
        }

        /// <summary>
        /// Convert.ToDecimal turns a null result into 0 but throws on DBNull. A sum over no
        /// matching rows therefore fails the test rather than reading as zero; count(*) is never
        /// NULL.
        /// </summary>
        public async Task<decimal> NumberAsync(string sql) => Convert.ToDecimal(await ScalarAsync(sql));
    }

    // A fresh install, migrated, with the company saved and one item (23.00 with 15 % VAT, cost 10).
    // With accounts: warehouse 1 posts entries, on the base's chart, sale/VAT account setup and user 1's cash box.
    internal static async Task<Shop> OpenShopAsync(bool accounts = false)
    {
        // A new database per call, so tests share no rows and can assert numbers as on a fresh
        // install.
        var database = await TestDatabase.CreateAsync();
        // Migration yields the settings that both the session store and the gateway are built
        // from, so both must come after it.
        var settings = await database.MigrateAsync();
        var sessions = new AccountSessionStore(settings);
        var shop = new Shop { Database = database, Gateway = new OracleSalesGateway(settings, sessions), Sessions = sessions };
        var gw = shop.Gateway;
        // Saves the company record before anything is sold. The test that empties ad_report shows
        // that a sale is refused without it.
        await gw.SaveCompanySettingsAsync(new CompanySettingsSaveRequest(1, "متجر الاختبار", "Test Shop", "متجر الاختبار", "الرئيسي", 1, "شكرا",
            "300000000000003", "1010000000", "", "1234", "الرياض", "العليا", "الملك فهد", "1", "12211", "", "300000000000003"), None);
        // The item save needs a category number, so a tasnif reference is saved first and its No
        // is passed into the item.
        var category = await gw.SaveInventoryReferenceAsync("tasnif", new InventoryReferenceSaveRequest(1, null, "عام", "", 1, 0, true, true, true, 1), None);
        // The 23.00 price with 15 % VAT gives a net unit of 20 (23 / 1.15). That is the figure
        // behind the net amounts the sale and return tests expect, e.g. 2 units give 40 net.
        shop.ItemNo = (await gw.SaveAdminItemAsync(new ItemAdminSaveRequest(1, null, "قهوة", "Coffee", "C-1", 1, category.No, 1, 10m, 23m, 20m, 15m, true, false,
            [new ItemUnitSaveRequest(Shop.Barcode, 1, 1, 20m, 20m, true)]), None)).ItemNo;
        // Without accounts the shop keeps warehouse 1 as migrated; the transfer and stock count
        // tests run on that setup.
        if (!accounts) return shop;
        // Passing 1 as the number rewrites warehouse 1 rather than adding one; the branch save in
        // the transfer test passes null to add a new warehouse.
        await gw.SaveInventoryReferenceAsync("pox", new InventoryReferenceSaveRequest(1, 1, "المستودع الرئيسي", "", 1, 0, true, true, true, 1), None);
        return shop;
    }

    /// <summary>
    /// Builds a party request. These tests use type 2 for suppliers and type 3 for customers, and
    /// only type 3 gets 1 in its slot. group is the optional customer_group number returned by
    /// SaveSimpleMasterAsync.
    /// </summary>
    internal static PartySaveRequest Party(int type, string name, long? group = null) => new(1, null, type, name, "", "0500000000", "", "", "", 1, group,
        0m, 10000m, type == 3 ? 1 : null, "", "", "", "", "", "", "", "", null);

    /// <summary>
    /// Each call draws a new Guid string as the draft key, so repeated sales are separate
    /// documents. The cash amount is sent both as paid and as CashReceivedAmount, e.g. 2 units at
    /// 23 pay 46.
    /// </summary>
    internal static SaleDraftRequest CashSale(long itemNo, decimal quantity, decimal cash) => new(Guid.NewGuid().ToString(), "test", 1, null, SaleMode.Retail,
        SalePaymentType.Cash, cash, null, null, [new SaleLineRequest(itemNo, Shop.Barcode, quantity, null, 0m)], CashReceivedAmount: cash);

    [Fact]
    public async Task Sign_in_takes_the_right_password_and_refuses_a_wrong_one()
    {
        await using var shop = await OpenShopAsync();

        // A good sign-in returns user 1 with warehouse 1, the retail right and a non-empty token.
        // The token then resolves back to user 1 through the same store the gateway registered it
        // in.
        var login = await shop.Gateway.AuthenticateAsync("1", "1357", None);
        Assert.NotNull(login);
        Assert.Equal(1, login.UserNo);
        Assert.Equal(1, login.WarehouseNo);
        Assert.True(login.CanRetailSale);
        Assert.False(string.IsNullOrEmpty(login.SessionToken));
        Assert.Equal(1L, await shop.Sessions.ValidateAsync(login.SessionToken));

        // A wrong password and an unknown user both yield null rather than an exception.
        Assert.Null(await shop.Gateway.AuthenticateAsync("1", "9999", None));
        Assert.Null(await shop.Gateway.AuthenticateAsync("nobody", "1357", None));
    }

    [Fact]
    public async Task An_item_saved_is_found_by_name_and_by_barcode()
    {
        await using var shop = await OpenShopAsync();

        // Search matches the saved name and also the unit barcode. A name with no saved item gives
        // an empty list, not null.
        var found = Assert.Single(await shop.Gateway.SearchAdminItemsAsync(1, "قهوة", None));
        Assert.Equal(shop.ItemNo, found.ItemNo);
        Assert.Equal("Coffee", found.EnglishName);
        Assert.Equal(10m, found.Cost);
        Assert.Equal(15m, found.TaxPercent);
        var unit = Assert.Single(found.Units);
        Assert.Equal(Shop.Barcode, unit.Barcode);
        Assert.Equal(shop.ItemNo, Assert.Single(await shop.Gateway.SearchAdminItemsAsync(1, Shop.Barcode, None)).ItemNo);
        Assert.Empty(await shop.Gateway.SearchAdminItemsAsync(1, "شاي", None));
    }

    [Fact]
    public async Task A_cash_sale_is_read_back_with_its_balanced_journal_entry()
    {
        // accounts: true, so the sale posts a journal entry that can be read back.
        await using var shop = await OpenShopAsync(accounts: true);

        // 2 units at 23 inclusive: net 2 × 20 = 40, VAT 15 % of 40 = 6, total 46.
        var sale = await shop.Gateway.PostSaleAsync(CashSale(shop.ItemNo, 2, 46m), None);
        Assert.Equal(40m, sale.NetAmount);
        Assert.Equal(6m, sale.TaxAmount);
        Assert.Equal(46m, sale.GrandTotal);

        // Reading the sale back by SaleNo keeps its invoice number, the sold quantity and the
        // inclusive unit price of 23.
        var saved = await shop.Gateway.GetSavedSaleAsync(1, sale.SaleNo, None);
        Assert.NotNull(saved);
        Assert.Equal(sale.InvoiceNo, saved.InvoiceNo);
        var line = Assert.Single(saved.Lines);
        Assert.Equal(2m, line.SoldQuantity);
        Assert.Equal(23m, line.InclusiveUnitPrice);

        // Exactly one journal entry belongs to the invoice. Its three lines split the 46: 46
        // debited to 10200100001, then 40 and 6 credited to 40100100001 and 20100200001, so total
        // debit equals total credit.
        var entryNo = Assert.Single(await shop.Gateway.GetInvoiceJournalEntryNumbersAsync(1, sale.SaleNo, None));
        var entry = await shop.Gateway.GetJournalEntryAsync(1, entryNo, None);
        Assert.NotNull(entry);
        Assert.Equal(46m, entry.TotalDebit);
        Assert.Equal(46m, entry.TotalCredit);
        Assert.Equal(46m, entry.Lines.Single(x => x.AccountNo == 10200100001).Debit);
        Assert.Equal(40m, entry.Lines.Single(x => x.AccountNo == 40100100001).Credit);
        Assert.Equal(6m, entry.Lines.Single(x => x.AccountNo == 20100200001).Credit);
        Assert.Equal(3, entry.Lines.Count);

        // An invoice discount comes off what the customer pays, the amounts kept and the entry.
        var discounted = await shop.Gateway.PostSaleAsync(CashSale(shop.ItemNo, 2, 40m) with { InvoiceDiscount = 6m }, None);
        // With a discount of 6 on a 46 invoice, the grand total, amount plus nettax and the debit
        // on 10200100001 all come to 40. The 6 is stored separately in the discount column.
        Assert.Equal(40m, discounted.GrandTotal);
        Assert.Equal(40m, await shop.NumberAsync($"SELECT amount + nettax FROM fwatir_sale WHERE fs_no = {discounted.SaleNo}"));
        Assert.Equal(6m, await shop.NumberAsync($"SELECT discount FROM fwatir_sale WHERE fs_no = {discounted.SaleNo}"));
        var discountedEntry = await shop.Gateway.GetJournalEntryAsync(1, Assert.Single(await shop.Gateway.GetInvoiceJournalEntryNumbersAsync(1, discounted.SaleNo, None)), None);
        Assert.Equal(40m, discountedEntry!.Lines.Single(x => x.AccountNo == 10200100001).Debit);
    }

    [Fact]
    public async Task A_sale_without_company_settings_is_refused()
    {
        await using var shop = await OpenShopAsync();
        // Emptying ad_report takes away the saved company settings that the sale below depends on.
        await shop.ScalarAsync("DELETE FROM ad_report");

        // The sale is refused with QR_CONFIGURATION_NOT_FOUND, and no fwatir_sale row of it is
        // kept.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Gateway.PostSaleAsync(CashSale(shop.ItemNo, 1, 23m), None));
        Assert.Equal("QR_CONFIGURATION_NOT_FOUND", refused.Message);
        Assert.Equal(0m, await shop.NumberAsync("SELECT count(*) FROM fwatir_sale"));
    }

    [Fact]
    public async Task A_sale_return_takes_back_part_of_a_sale_and_refuses_more_than_was_sold()
    {
        await using var shop = await OpenShopAsync(accounts: true);
        // 3 units at 23 = 69; at first all 3 are returnable.
        var sale = await shop.Gateway.PostSaleAsync(CashSale(shop.ItemNo, 3, 69m), None);

        var returnable = await shop.Gateway.GetReturnableSaleAsync(1, sale.SaleNo, None);
        Assert.NotNull(returnable);
        Assert.Equal(3m, Assert.Single(returnable.Lines).ReturnableQuantity);

        // Returning 1 unit gives back 23 gross and 20 net, and the return document carries TypeOp
        // 3.
        var back = await shop.Gateway.PostSaleReturnAsync(new SaleReturnRequest(Guid.NewGuid().ToString(), "test", 1, sale.SaleNo,
            [new SaleReturnLineRequest(shop.ItemNo, Shop.Barcode, 1)]), None);
        Assert.Equal(3, back.TypeOp);
        Assert.Equal(23m, back.GrandTotal);
        Assert.Equal(20m, back.NetAmount);
        // The return's entry, found by ref_kaid_no 2 and the return number, nets to zero. The 23
        // lands on the dain side of 10200100001, the account a cash sale debits.
        Assert.Equal(0m, await shop.NumberAsync($"SELECT sum(c.madin) - sum(c.dain) FROM parent_kaid p JOIN child_kaid c ON c.k_no = p.k_no WHERE p.ref_kaid_no = 2 AND p.ref_no = {back.ReturnNo}"));
        Assert.Equal(23m, await shop.NumberAsync($"SELECT sum(c.dain) FROM parent_kaid p JOIN child_kaid c ON c.k_no = p.k_no WHERE p.ref_no = {back.ReturnNo} AND c.hisab_no = 10200100001"));

        // After one unit goes back, 2 remain returnable, so asking for 3 in one line is refused.
        Assert.Equal(2m, Assert.Single((await shop.Gateway.GetReturnableSaleAsync(1, sale.SaleNo, None))!.Lines).ReturnableQuantity);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Gateway.PostSaleReturnAsync(new SaleReturnRequest(Guid.NewGuid().ToString(), "test", 1, sale.SaleNo,
            [new SaleReturnLineRequest(shop.ItemNo, Shop.Barcode, 3)]), None));
        Assert.Equal("RETURN_QUANTITY_EXCEEDED", refused.Message);
        // The limit applies to the lines' total per item, not line by line: 2 + 1 = 3 exceeds the
        // 2 left, although each line alone would fit.
        var split = await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Gateway.PostSaleReturnAsync(new SaleReturnRequest(Guid.NewGuid().ToString(), "test", 1, sale.SaleNo,
            [new SaleReturnLineRequest(shop.ItemNo, Shop.Barcode, 2), new SaleReturnLineRequest(shop.ItemNo, Shop.Barcode, 1)]), None));
        Assert.Equal("RETURN_QUANTITY_EXCEEDED", split.Message);
    }

    [Fact]
    public async Task A_package_is_sold_only_while_the_stock_holds_its_units()
    {
        await using var shop = await OpenShopAsync(accounts: true);
        // sale_no_supply is cleared on every pox row first. The new barcode row copies the single
        // unit's units value and sets total 12, price_1 240 and total_price 276 (240 plus 15 %).
        await shop.ScalarAsync($"""
            UPDATE pox SET sale_no_supply = 0;
            INSERT INTO bar_items(it_no, bar_no, units, total, price_1, total_price) SELECT it_no, '6281000000028', units, 12, 240, 276 FROM bar_items WHERE bar_no = '{Shop.Barcode}';
            """);
        // Only 5 base units are stocked, fewer than the 12 in the package row's total. The package
        // line is therefore refused with an INSUFFICIENT_STOCK message, while 2 single units (46)
        // still sell.
        await shop.Gateway.PostOpeningInventoryAsync(new OpeningInventoryRequest(1, 1, 5, null, null, null, [new OpeningInventoryLine(shop.ItemNo, Shop.Barcode, 5, 10m, 15m, null)]), None);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Gateway.PostSaleAsync(CashSale(shop.ItemNo, 1, 276m) with
            { Lines = [new SaleLineRequest(shop.ItemNo, "6281000000028", 1, null, 0m)] }, None));
        Assert.StartsWith("INSUFFICIENT_STOCK", refused.Message);
        Assert.Equal(46m, (await shop.Gateway.PostSaleAsync(CashSale(shop.ItemNo, 2, 46m), None)).GrandTotal);
    }

    [Fact]
    public async Task Opening_inventory_debits_the_stock_account_and_credits_capital()
    {
        await using var shop = await OpenShopAsync(accounts: true);

        // 10 units at cost 10 with 15 % tax: 100 net plus 15 tax = 115 total.
        var opening = await shop.Gateway.PostOpeningInventoryAsync(new OpeningInventoryRequest(1, 1, 5, null, null, null,
            [new OpeningInventoryLine(shop.ItemNo, Shop.Barcode, 10, 10m, 15m, null)]), None);
        Assert.Equal(115m, opening.Total);
        // Locates the opening document's entry by ref_kaid_no 2 and its document number; the lines
        // below narrow the same SQL to one account.
        var balance = $"SELECT sum(c.madin) - sum(c.dain) FROM parent_kaid p JOIN child_kaid c ON c.k_no = p.k_no WHERE p.ref_kaid_no = 2 AND p.ref_no = {opening.DocumentNo}";
        // 10200200003 nets +100 and 20200100001 nets -115. The remaining lines must therefore net
        // +15 for the whole entry to come to 0.
        Assert.Equal(100m, await shop.NumberAsync(balance + " AND c.hisab_no = 10200200003"));
        Assert.Equal(-115m, await shop.NumberAsync(balance + " AND c.hisab_no = 20200100001"));
        Assert.Equal(0m, await shop.NumberAsync(balance));
    }

    [Fact]
    public async Task A_purchase_and_its_return_move_stock_and_post_their_entries()
    {
        await using var shop = await OpenShopAsync(accounts: true);
        var supplier = await shop.Gateway.SavePartyAsync(Party(2, "مورد القهوة"), None);

        // 10 units at 8 with 15 % give 80 net and 12 VAT. The supplier account nets -92 (80 + 12
        // on the dain side), and 10200200003 nets +80.
        var purchase = await shop.Gateway.PostPurchaseAsync(new PurchaseRequest(Guid.NewGuid().ToString(), 1, supplier.No, 1, 6, DateTime.Today, null, "INV-77", null,
            [new PurchaseLine(shop.ItemNo, Shop.Barcode, 10, 8m, 15m, null)]), None);
        Assert.Equal(80m, purchase.NetAmount);
        Assert.Equal(12m, purchase.TaxAmount);
        // The purchase reads back by document number with its supplier and its single line of 10.
        var document = await shop.Gateway.GetPurchaseAsync(purchase.DocumentNo, 1, None);
        Assert.NotNull(document);
        Assert.Equal(supplier.No, document.SupplierNo);
        Assert.Equal(10m, Assert.Single(document.Lines).Quantity);
        Assert.Equal(-92m, await shop.NumberAsync($"SELECT sum(madin) - sum(dain) FROM child_kaid WHERE hisab_no = {supplier.No}"));
        Assert.Equal(80m, await shop.NumberAsync("SELECT sum(madin) - sum(dain) FROM child_kaid WHERE hisab_no = 10200200003"));

        // Returning 4 of the 10 reverses 4 × 8 = 32 net and 4.8 VAT. The supplier moves from -92
        // to -92 + 36.8 = -55.2, and 6 remain returnable against the original.
        var back = await shop.Gateway.PostPurchaseReturnAsync(new PurchaseReturnRequest(Guid.NewGuid().ToString(), 1, purchase.DocumentNo,
            [new PurchaseReturnLine(shop.ItemNo, Shop.Barcode, 4)], ReturnDate: DateTime.Today, ReturnInvoiceNo: "RET-1"), None);
        Assert.Equal(32m, back.NetAmount);
        Assert.Equal(4.8m, back.TaxAmount);
        var returned = await shop.Gateway.GetPurchaseReturnAsync(back.DocumentNo, 1, None);
        Assert.NotNull(returned);
        Assert.Equal(purchase.DocumentNo, returned.OriginalPurchaseNo);
        Assert.Equal(6m, Assert.Single((await shop.Gateway.GetReturnablePurchaseAsync(1, purchase.DocumentNo, None))!.Lines).RemainingQuantity);
        Assert.Equal(-55.2m, await shop.NumberAsync($"SELECT sum(madin) - sum(dain) FROM child_kaid WHERE hisab_no = {supplier.No}"));

        // 7 exceeds the 6 left after the first return, so the second return is refused.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Gateway.PostPurchaseReturnAsync(new PurchaseReturnRequest(Guid.NewGuid().ToString(), 1,
            purchase.DocumentNo, [new PurchaseReturnLine(shop.ItemNo, Shop.Barcode, 7)], ReturnDate: DateTime.Today, ReturnInvoiceNo: "RET-2"), None));
        Assert.Equal("RETURN_QUANTITY_EXCEEDED", refused.Message);
    }

    [Fact]
    public async Task Stock_inquiries_keep_to_the_activity_asked_for_and_list_items_about_to_expire()
    {
        await using var shop = await OpenShopAsync(accounts: true);
        await shop.ScalarAsync("INSERT INTO activities(act_no, act_name) VALUES (2, 'فرع')");
        // Tea is saved with 2 where coffee has 1 in the same position, under the lowest tasnif
        // number, so no category has to be saved for it.
        var tea = (await shop.Gateway.SaveAdminItemAsync(new ItemAdminSaveRequest(1, null, "شاي", "Tea", "T-1", 2, (long)await shop.NumberAsync("SELECT min(ta_no) FROM tasnif"), 1, 4m, 11.5m, 10m, 15m, true, false,
            [new ItemUnitSaveRequest("6281000000028", 1, 1, 10m, 10m, true)]), None)).ItemNo;
        var supplier = await shop.Gateway.SavePartyAsync(Party(2, "مورد"), None);
        // One purchase brings in 5 coffee and 3 tea, both expiring in 10 days, with the whole
        // document carrying ActivityNo 1.
        await shop.Gateway.PostPurchaseAsync(new PurchaseRequest(Guid.NewGuid().ToString(), 1, supplier.No, 1, 6, DateTime.Today, null, "INV-9", null,
            [new PurchaseLine(shop.ItemNo, Shop.Barcode, 5, 8m, 15m, DateTime.Today.AddDays(10)), new PurchaseLine(tea, "6281000000028", 3, 4m, 15m, DateTime.Today.AddDays(10))], ActivityNo: 1), None);

        // Asked for activity 2, the gard inquiry returns the tea row alone with its 3 units, even
        // though the purchase was tagged with 1.
        var second = Assert.Single(await shop.Gateway.GetInventoryInquiryAsync(1, "gard", 1, 2, null, null, null, null, null, null, None));
        Assert.Equal((tea, 3m), (second.ItemNo, second.Quantity));
        // With no activity filter, expire_items lists both lines, each carrying the same status
        // text.
        var expiring = await shop.Gateway.GetInventoryInquiryAsync(1, "expire_items", 1, null, null, null, null, null, null, null, None);
        Assert.Equal(2, expiring.Count);
        Assert.All(expiring, row => Assert.Equal("قريب الانتهاء", row.Status));
    }

    [Fact]
    public async Task A_receipt_voucher_and_a_journal_entry_show_in_the_account_statement()
    {
        await using var shop = await OpenShopAsync(accounts: true);
        // The customer is put in a saved customer_group, passed as the type 3 party's group.
        var region = await shop.Gateway.SaveSimpleMasterAsync("customer_group", new SimpleMasterSaveRequest(1, null, "الرياض"), None);
        var customer = await shop.Gateway.SavePartyAsync(Party(3, "عميل آجل", region.No), None);

        // A balanced entry of 150 debits the customer and credits 40100100001.
        var entry = await shop.Gateway.SaveJournalEntryAsync(new JournalEntrySaveRequest(Guid.NewGuid().ToString(), 1, null, DateTime.Today, 1, "رصيد افتتاحي",
            [new JournalEntryLineRequest(null, customer.No, 150m, 0m, "رصيد العميل", 1), new JournalEntryLineRequest(null, 40100100001, 0m, 150m, "رصيد العميل", 1)]), None);
        Assert.Equal(150m, entry.TotalDebit);
        Assert.Equal(150m, entry.TotalCredit);
        // The receipt of 100 debits 10200100001 and posts its own accounting entry.
        var receipt = await shop.Gateway.PostReceiptAsync(new ReceiptRequest(Guid.NewGuid().ToString(), 1, customer.No, 100m, null), None);
        Assert.Equal(10200100001, receipt.DebitAccountNo);
        Assert.NotNull(receipt.AccountingEntryNo);

        // From yesterday to today the customer shows the entry's 150 debit and the receipt's 100
        // credit. That gives a closing balance of 150 - 100 = 50, with the rows ordered journal
        // first, then voucher.
        var statement = await shop.Gateway.GetAccountStatementAsync(1, customer.No, DateTime.Today.AddDays(-1), DateTime.Today, null, None);
        Assert.Equal(2, statement.Rows.Count);
        Assert.Equal(150m, statement.TotalDebit);
        Assert.Equal(100m, statement.TotalCredit);
        Assert.Equal(50m, statement.ClosingBalance);
        Assert.Equal(["journal", "voucher"], statement.Rows.Select(x => x.SourceKind));
        // The account the receipt debited shows the 100 as today's closing balance.
        Assert.Equal(100m, (await shop.Gateway.GetAccountStatementAsync(1, 10200100001, DateTime.Today, DateTime.Today, null, None)).ClosingBalance);

        // A debit of 10 against a credit of 9 is refused with JOURNAL_NOT_BALANCED.
        var unbalanced = await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Gateway.SaveJournalEntryAsync(new JournalEntrySaveRequest(Guid.NewGuid().ToString(), 1, null,
            DateTime.Today, 1, "", [new JournalEntryLineRequest(null, customer.No, 10m, 0m, "", 1), new JournalEntryLineRequest(null, 40100100001, 0m, 9m, "", 1)]), None));
        Assert.Equal("JOURNAL_NOT_BALANCED", unbalanced.Message);
    }

    [Fact]
    public async Task Receipt_and_payment_vouchers_post_change_and_delete_their_entries()
    {
        await using var shop = await OpenShopAsync(accounts: true);
        // Both voucher root lists hold 102001, the leading digits of 10200100001, which is on one
        // side of every voucher below.
        await shop.Gateway.SaveVoucherAccountRootsAsync(new VoucherAccountRootRequest(1, [102001], [102001]), None);
        // These tests use type 1 for receipts and type 2 for payments. Each call gets a new Guid
        // key, so every voucher is separate.
        AccountingVoucherRequest Voucher(int type, long debit, long credit, decimal amount) => new(Guid.NewGuid().ToString(), 1, type, DateTime.Today, 0, debit, credit, amount, null, null);
        // Today's closing balance of 10200100001, read from the account statement.
        async Task<decimal> CashBox() => (await shop.Gateway.GetAccountStatementAsync(1, 10200100001, DateTime.Today, DateTime.Today, null, None)).ClosingBalance;

        var receipt = await shop.Gateway.PostAccountingVoucherAsync(Voucher(1, 10200100001, 40100100001, 100m), None);
        // 100 received less 30 paid leaves 70.
        var payment = await shop.Gateway.PostAccountingVoucherAsync(Voucher(2, 30100100001, 10200100001, 30m), None);
        Assert.Equal(70m, await CashBox());

        // Raising the receipt to 120 and deleting the payment must replace and remove their
        // entries. The result is 120, rather than 190 if the update added an entry beside the old
        // one, or 90 if the payment's entry stayed.
        await shop.Gateway.UpdateAccountingVoucherAsync(receipt.VoucherNo, Voucher(1, 10200100001, 40100100001, 120m), None);
        await shop.Gateway.DeleteAccountingVoucherAsync(1, payment.VoucherNo, None);
        Assert.Equal(120m, await CashBox());
    }

    [Fact]
    public async Task An_agent_closing_made_today_is_dated_today_and_counts_the_months_sales()
    {
        await using var shop = await OpenShopAsync(accounts: true);
        // The 46 sale is the only sale in the month, so the closing's monthly figure is 46.
        await shop.Gateway.PostSaleAsync(CashSale(shop.ItemNo, 2, 46m), None);

        var closing = await shop.Gateway.CloseAgentMovementAsync(1, null, None);
        var details = await shop.Gateway.GetAgentClosingDetailsAsync(1, closing.ClosingNo, None);
        Assert.NotNull(details);
        // The date is compared with the database's CURRENT_DATE, so the check follows the server's
        // calendar day.
        Assert.Equal(await shop.ScalarAsync("SELECT CURRENT_DATE"), DateOnly.FromDateTime(details.Date));
        Assert.Equal(46m, details.MonthlyAchieved);
        // The dashboard history holds exactly this one closing, with the same date.
        Assert.Equal(details.Date, Assert.Single((await shop.Gateway.GetAgentClosingDashboardAsync(1, null, None)).History).Date);
    }

    [Fact]
    public async Task A_warehouse_transfer_moves_the_quantity_and_a_warehouse_without_stock_refuses_one()
    {
        await using var shop = await OpenShopAsync();
        // A null number adds a new warehouse; its three flags differ from those OpenShopAsync
        // gives warehouse 1.
        var branch = await shop.Gateway.SaveInventoryReferenceAsync("pox", new InventoryReferenceSaveRequest(1, null, "مستودع الفرع", "", 1, 0, true, false, false, 1), None);

        // Without accounts, warehouse 1 holds nothing, yet 5 units move out, leaving -5 there and
        // 5 in the branch.
        var transfer = await shop.Gateway.PostWarehouseTransferAsync(new WarehouseTransferRequest(1, 1, branch.No, "إلى الفرع",
            [new WarehouseTransferLine(shop.ItemNo, Shop.Barcode, 5)]), None);
        var document = await shop.Gateway.GetWarehouseTransferAsync(1, transfer.DocumentNo, None);
        Assert.Equal(1, document.FromWarehouseNo);
        Assert.Equal(branch.No, document.ToWarehouseNo);
        Assert.Equal(5m, Assert.Single(document.Lines).Quantity);
        var stock = (await shop.Gateway.GetItemWarehouseStocksAsync(1, shop.ItemNo, Shop.Barcode, None))!.Warehouses;
        Assert.Equal(5m, stock.Single(x => x.WarehouseNo == branch.No).BaseQuantity);
        Assert.Equal(-5m, stock.Single(x => x.WarehouseNo == 1).BaseQuantity);

        // Moving 6 back from the branch, which holds 5, is refused. The message carries the item
        // number, the 5 available and the 6 asked for.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Gateway.PostWarehouseTransferAsync(new WarehouseTransferRequest(1, branch.No, 1, null,
            [new WarehouseTransferLine(shop.ItemNo, Shop.Barcode, 6)]), None));
        Assert.StartsWith($"NEGATIVE_STOCK_NOT_ALLOWED:{shop.ItemNo}:5:6", refused.Message);
    }

    [Fact]
    public async Task A_stock_count_approved_sets_the_warehouse_balance()
    {
        await using var shop = await OpenShopAsync();

        // The count records 12 units for warehouse 1 and stays as one pending session until it is
        // approved.
        var count = await shop.Gateway.PostStockCountAsync(new StockCountRequest(1, 1, "جرد نهاية الشهر", [new StockCountLine(shop.ItemNo, Shop.Barcode, 12)]), None);
        Assert.Equal(1, count.LineCount);
        Assert.Equal(1, (await shop.Gateway.GetPendingStockCountAsync(1, 1, None)).SessionCount);

        // Approval closes the single pending session and sets the balance to the counted 12. A
        // 2-unit sale then takes it to 10, so later movements apply on top of the count.
        var approved = await shop.Gateway.ApproveStockBalanceAsync(new ApproveStockBalanceRequest(1, 1, "اعتماد"), None);
        Assert.Equal(1, approved.ClosedCountSessions);
        Assert.Equal(1, approved.LineCount);
        Assert.True((await shop.Gateway.GetStockCountReportAsync(1, count.CountNo, None)).Finished);
        Assert.Equal(12m, (await shop.Gateway.GetItemWarehouseStocksAsync(1, shop.ItemNo, Shop.Barcode, None))!.Warehouses.Single(x => x.WarehouseNo == 1).BaseQuantity);
        await shop.Gateway.PostSaleAsync(CashSale(shop.ItemNo, 2, 46m), None);
        Assert.Equal(10m, (await shop.Gateway.GetItemWarehouseStocksAsync(1, shop.ItemNo, Shop.Barcode, None))!.Warehouses.Single(x => x.WarehouseNo == 1).BaseQuantity);

        // With nothing left pending, a second approval is refused with NO_PENDING_STOCK_COUNT.
        var nothing = await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Gateway.ApproveStockBalanceAsync(new ApproveStockBalanceRequest(1, 1, null), None));
        Assert.Equal("NO_PENDING_STOCK_COUNT", nothing.Message);
    }

    [Fact]
    public async Task A_reservation_is_posted_with_its_entry_and_its_reading_needs_the_reservation_screen()
    {
        await using var shop = await OpenShopAsync(accounts: true);

        // The same draft, with the same Guid key, is posted twice below.
        var draft = new ReservationDraftRequest(Guid.NewGuid().ToString(), "test", 1, [new ReservationLineRequest(shop.ItemNo, Shop.Barcode, 2, null)]);
        var reservation = await shop.Gateway.PostReservationAsync(draft, None);
        // 2 units at 23 = 46. The second post returns the first reservation's number, so a
        // repeated key creates no second reservation.
        Assert.Equal(46m, reservation.GrandTotal);
        Assert.Equal(reservation.ReservationNo, (await shop.Gateway.PostReservationAsync(draft, None)).ReservationNo);
        Assert.True(reservation.AccountingPosted);
        // The reservation targets warehouse 4, not the signed-in user's warehouse 1.
        Assert.Equal(4, reservation.TargetWarehouseNo);
        // The reservation's entry nets to zero, and 40300100001 takes 20 on its madin side.
        Assert.Equal(0m, await shop.NumberAsync($"SELECT sum(c.madin) - sum(c.dain) FROM parent_kaid p JOIN child_kaid c ON c.k_no = p.k_no WHERE p.ref_kaid_no = 2 AND p.ref_no = {reservation.ReservationNo}"));
        Assert.Equal(20m, await shop.NumberAsync($"SELECT sum(c.madin) FROM parent_kaid p JOIN child_kaid c ON c.k_no = p.k_no WHERE p.ref_no = {reservation.ReservationNo} AND c.hisab_no = 40300100001"));

        // The reservation screens are retired (OptionalSalesScreensBootstrap removes them): reading is refused without them.
        var refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => shop.Gateway.GetReservationAsync(1, reservation.ReservationNo, None));
        // The read stays refused with FORM_PERMISSION_DENIED until window 1041, and user 1's
        // rights on it, are inserted directly.
        Assert.Equal("FORM_PERMISSION_DENIED", refused.Message);
        await shop.ScalarAsync("""
            INSERT INTO app_window(win_no, ad_no, w_no, w_namea, w_namee) VALUES (1041, 1, 7, 'إدارة الحجوزات', 'reservation_management');
            INSERT INTO pr_users(us_no, ad_no, win_no, w_view, w_query, w_insert, w_update, w_delete) VALUES (1, 1, 1041, 1, 1, 1, 1, 1);
            """);
        // With those rows in place, the reservation reads back with its 2 units.
        var document = await shop.Gateway.GetReservationAsync(1, reservation.ReservationNo, None);
        Assert.Equal(2m, Assert.Single(document.Lines).Quantity);

        // Changing the reservation to 3 units gives 69 and rewrites its entry in place. There is
        // still a single parent_kaid row for it, now with 69 on the madin side of 10200100001.
        var changed = await shop.Gateway.UpdateReservationAsync(reservation.ReservationNo, new ReservationDraftRequest(Guid.NewGuid().ToString(), "test", 1,
            [new ReservationLineRequest(shop.ItemNo, Shop.Barcode, 3, null)]), None);
        Assert.Equal(69m, changed.GrandTotal);
        Assert.Equal(1m, await shop.NumberAsync($"SELECT count(*) FROM parent_kaid WHERE ref_kaid_no = 2 AND ref_no = {reservation.ReservationNo}"));
        Assert.Equal(69m, await shop.NumberAsync($"SELECT sum(c.madin) FROM parent_kaid p JOIN child_kaid c ON c.k_no = p.k_no WHERE p.ref_no = {reservation.ReservationNo} AND c.hisab_no = 10200100001"));
    }

    [Fact]
    public async Task A_quote_is_saved_and_read_back()
    {
        await using var shop = await OpenShopAsync();

        // 4 units at 23 = 92, the same total when saved and when read back.
        var quote = await shop.Gateway.SaveQuoteAsync(new QuoteDraftRequest(null, 1, null, "عميل عرض", "0551234567", "", SaleMode.Retail, "عرض سعر",
            [new QuoteLineRequest(shop.ItemNo, Shop.Barcode, 4, 23m)]), None);
        Assert.Equal(92m, quote.GrandTotal);
        var details = await shop.Gateway.GetQuoteAsync(1, quote.QuoteNo, None);
        Assert.NotNull(details);
        Assert.Equal("عميل عرض", details.CustomerName);
        Assert.Equal(92m, details.GrandTotal);
        Assert.Equal(4m, Assert.Single(details.Lines).Quantity);
        // Search finds the quote by part of the customer name.
        Assert.Equal(quote.QuoteNo, Assert.Single(await shop.Gateway.SearchQuotesAsync(1, "عميل", None)).QuoteNo);

        // The same wholesale draft, with no quote number, is saved twice. Each save makes a new
        // quote, so all three references differ.
        var wholesale = new QuoteDraftRequest(null, 1, null, "عميل جملة", "0551234567", "", SaleMode.Wholesale, "", [new QuoteLineRequest(shop.ItemNo, Shop.Barcode, 1, 23m)]);
        var references = new[] { quote.QuoteReference, (await shop.Gateway.SaveQuoteAsync(wholesale, None)).QuoteReference, (await shop.Gateway.SaveQuoteAsync(wholesale, None)).QuoteReference };
        Assert.Equal(3, references.Distinct().Count());
    }

    [Fact]
    public async Task A_tailoring_customer_s_person_is_saved_without_specifications_and_listed()
    {
        await using var shop = await OpenShopAsync();
        // Sets business_activity on every type_report row before the tailoring calls.
        await shop.ScalarAsync("UPDATE type_report SET business_activity = 'tailoring'");
        var region = await shop.Gateway.SaveSimpleMasterAsync("customer_group", new SimpleMasterSaveRequest(1, null, "الرياض"), None);
        var customer = await shop.Gateway.SavePartyAsync(Party(3, "عميل الخياطة", region.No), None);

        // An empty measurement dictionary is accepted, and the saved person is then listed under
        // the customer.
        var person = await shop.Gateway.SaveTailoringPersonAsync(new TailoringPersonSaveRequest(1, customer.No, 0, "أحمد علي", "", "cm",
            new Dictionary<string, decimal>()), None);
        Assert.Equal(person.PersonNo, Assert.Single(await shop.Gateway.GetTailoringPeopleAsync(1, customer.No, None)).PersonNo);
    }

    [Fact]
    public async Task A_user_without_the_form_right_is_refused()
    {
        await using var shop = await OpenShopAsync(accounts: true);
        // The clerk gets a password and a cash account, but every boolean right is false, and the
        // calls below are refused.
        var clerk = await shop.Gateway.SaveUserAsync(new UserAdminSaveRequest(1, null, "clerk", "موظف", "", 1, 1, 1, false, false, false, false, false, "clerk-pass-1",
            CashAccountNo: 10200100001), None);

        // Purchase, stock count and item search each throw UnauthorizedAccessException for the
        // clerk.
        var purchase = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => shop.Gateway.PostPurchaseAsync(new PurchaseRequest(Guid.NewGuid().ToString(), clerk.UserNo,
            1, 1, 6, DateTime.Today, null, null, null, [new PurchaseLine(shop.ItemNo, Shop.Barcode, 1, 8m, 15m, null)]), None));
        Assert.Equal("FORM_PERMISSION_DENIED", purchase.Message);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => shop.Gateway.PostStockCountAsync(new StockCountRequest(clerk.UserNo, 1, null,
            [new StockCountLine(shop.ItemNo, Shop.Barcode, 1)]), None));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => shop.Gateway.SearchAdminItemsAsync(clerk.UserNo, null, None));
        // gard stays empty, so neither the refused purchase nor the refused count moved stock.
        Assert.Equal(0m, await shop.NumberAsync("SELECT count(*) FROM gard"));
    }
}
