/*
 * Integration tests that each create a throwaway PostgreSQL database through TestDatabase, migrate
 * it, then construct one service straight from the returned configuration. Results are checked
 * both through the service's return values and through rows read back with raw SQL. The helpers
 * run one-off SQL on new unpooled connections, turn anonymous objects or results into JsonElement
 * for property checks, run a BackgroundService to completion, and push a bearer-token request
 * through the account security middleware to read its status code. Each test owns its database and
 * drops it through await using, so tests share no rows.
 */
using System.Text.Json;
using DalviVex.Api.Contracts;
using DalviVex.Api.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace DalviVex.Api.Tests;

// The services the start registers beside the gateway, on a fresh database migrated as the start migrates it.
public sealed class ServicesTests
{
    /// <summary>
    /// Used both when saving the pharmacy item and inside the scanned package string, which is how
    /// the received package is matched to item 100.
    /// </summary>
    private const string Gtin = "06281000000014";

    /// <summary>
    /// Opens and disposes its own connection, so seeding and timestamp changes run in their own
    /// session, outside any transaction of the service under test.
    /// </summary>
    private static async Task ExecuteAsync(TestDatabase database, string sql)
    {
        await using var cn = new NpgsqlConnection(database.ConnectionString);
        await cn.OpenAsync();
        await using var command = new NpgsqlCommand(sql, cn);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns the first column of the first row; count(*) comes back as a bigint, which is why the
    /// assertions compare against 1L rather than 1.
    /// </summary>
    private static async Task<object?> ScalarAsync(TestDatabase database, string sql)
    {
        await using var cn = new NpgsqlConnection(database.ConnectionString);
        await cn.OpenAsync();
        await using var command = new NpgsqlCommand(sql, cn);
        return await command.ExecuteScalarAsync();
    }

    /// <summary>
    /// Property lookups on the element are case-sensitive, so names such as "revision" or "id" must
    /// match exactly what the result serialises to.
    /// </summary>
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    // A hosted service as the host runs it: started, then its work awaited.
    private static async Task RunAsync(BackgroundService service)
    {
        // ExecuteTask is only set once StartAsync has run; awaiting it then waits for the whole
        // bootstrap and rethrows any exception it ended with.
        await service.StartAsync(default);
        await service.ExecuteTask!;
    }

    /// <summary>
    /// The next delegate does nothing, so the status is whatever the middleware left;
    /// DefaultHttpContext starts at 200, so 200 means the request was let through.
    /// </summary>
    private static async Task<int> SecuredStatusAsync(AccountSecurityHttp security, string token)
    {
        var context = new DefaultHttpContext();
        context.Request.Method = "GET";
        context.Request.Path = "/api/sales/held";
        context.Request.QueryString = new QueryString("?userNo=1");
        context.Request.Headers.Authorization = "Bearer " + token;
        await security.Invoke(context, _ => Task.CompletedTask);
        return context.Response.StatusCode;
    }

    [Fact]
    public async Task Sign_in_creates_a_session_that_validates_and_logout_ends_it()
    {
        await using var database = await TestDatabase.CreateAsync();
        var settings = await database.MigrateAsync();
        var sessions = new AccountSessionStore(settings);
        var security = new AccountSecurityHttp(sessions);

        // The gateway is built over the same session store, so the token it issues is one that
        // store can validate.
        var login = await new OracleSalesGateway(settings, sessions).AuthenticateAsync("1", "1357", default);

        Assert.NotNull(login);
        // The token resolves to user 1 and passes the middleware; after LogoutAsync the same token
        // resolves to null and the middleware answers 401.
        Assert.Equal(1, await sessions.ValidateAsync(login.SessionToken!));
        Assert.Equal(StatusCodes.Status200OK, await SecuredStatusAsync(security, login.SessionToken!));
        await sessions.LogoutAsync(login.SessionToken!);
        Assert.Null(await sessions.ValidateAsync(login.SessionToken!));
        Assert.Equal(StatusCodes.Status401Unauthorized, await SecuredStatusAsync(security, login.SessionToken!));
    }

    [Fact]
    public async Task First_run_sets_the_administrators_password_then_reports_configured()
    {
        await using var database = await TestDatabase.CreateAsync();
        var sessions = new AccountSessionStore(await database.MigrateAsync());
        // A freshly migrated database reports that first-run setup is still required.
        Assert.True((await sessions.GetFirstRunStatusAsync()).Required);

        await sessions.ConfigureFirstRunAsync("admin", "مدير المتجر", "s3cret", "retail");

        // Once configured the status flips, the new password signs in as user 1, and 1357, which
        // signs in as user 1 in the test above, is refused for admin.
        Assert.False((await sessions.GetFirstRunStatusAsync()).Required);
        Assert.Equal(1, (await sessions.LoginAsync("admin", "s3cret"))?.UserNo);
        Assert.Null(await sessions.LoginAsync("admin", "1357"));
    }

    [Fact]
    public async Task Held_sale_is_saved_listed_updated_refused_when_stale_then_expires()
    {
        await using var database = await TestDatabase.CreateAsync();
        var settings = await database.MigrateAsync();
        var held = new HeldSalesService(settings);
        var id = Guid.NewGuid();
        // The two drafts differ only in quantity, so the second save is a real change of content.
        var draft = Json(new { lines = new[] { new { barcode = "100", quantity = 1 } } });
        var changed = Json(new { lines = new[] { new { barcode = "100", quantity = 2 } } });

        // Save carries the expected revision: 0 creates the sale at revision 1, 1 moves it to 2,
        // and sending 1 again once it is at 2 throws InvalidOperationException.
        Assert.Equal(1, Json(await held.Save(id, new HoldSaleRequest(1, 0, draft), default)).GetProperty("revision").GetInt32());
        Assert.Equal(id, Json(await held.List(1, default))[0].GetProperty("id").GetGuid());
        Assert.Equal(2, Json(await held.Save(id, new HoldSaleRequest(1, 1, changed), default)).GetProperty("revision").GetInt32());
        await Assert.ThrowsAsync<InvalidOperationException>(() => held.Save(id, new HoldSaleRequest(1, 1, draft), default));

        // Backdates every held sale by 25 hours, which the test expects to be past the worker's
        // expiry age.
        await ExecuteAsync(database, "UPDATE public.pritezo_held_sales SET updated_at=now()-interval '25 hours'");
        // The worker takes a service provider rather than the service itself, so it gets the
        // settings and HeldSalesService through these registrations.
        var services = new ServiceCollection().AddSingleton(settings).AddScoped<HeldSalesService>().BuildServiceProvider();
        var worker = new HeldSalesExpiryWorker(services, NullLogger<HeldSalesExpiryWorker>.Instance);
        await worker.StartAsync(default);
        // Polls at most 100 times at 100 ms, about ten seconds, while deleted is still false; "is
        // false" also ends the loop if the query returns null.
        for (var i = 0; i < 100 && await ScalarAsync(database, "SELECT deleted FROM public.pritezo_held_sales") is false; i++) await Task.Delay(100);
        // Stopped before the assertions so its loop is no longer running when the database is
        // dropped at the end of the test.
        await worker.StopAsync(default);
        // The row is flagged deleted rather than removed, and List no longer returns it.
        Assert.Equal(true, await ScalarAsync(database, "SELECT deleted FROM public.pritezo_held_sales"));
        Assert.Empty(Json(await held.List(1, default)).EnumerateArray());
    }

    [Fact]
    public async Task Restaurant_table_order_is_cancelled()
    {
        await using var database = await TestDatabase.CreateAsync();
        var settings = await database.MigrateAsync();
        var held = new HeldSalesService(settings);
        // Opening the table yields its id and starting revision, which the save below must carry.
        var table = Json(await held.OpenTable(5, 1, default));
        var id = table.GetProperty("id").GetGuid();
        // Line totals are 10 × 2 = 20 and 4 × 1 = 4, so the order stands at 24 before anything is
        // cancelled.
        var order = Json(new { restaurantTableNo = 5, lines = new[] { new { unitPrice = 10, quantity = 2 }, new { unitPrice = 4, quantity = 1 } } });
        var saved = Json(await held.SaveTable(id, 5, new HoldSaleRequest(1, table.GetProperty("revision").GetInt32(), order), default));

        // Passes the saved revision, a reason text, the list [1] and false; the assertions show
        // the 4 × 1 line was removed, leaving one item and 24 − 4 = 20, with one partial
        // cancellation row written for table 5.
        var cancelled = Json(await held.CancelTableOrder(id, 5, new CancelTableOrderRequest(1, saved.GetProperty("revision").GetInt32(), "طلب خاطئ", [1], false), default));

        Assert.Equal(1, cancelled.GetProperty("remainingItems").GetInt32());
        Assert.Equal(20m, Json(await held.ListTables(1, default))[0].GetProperty("draft").GetProperty("total").GetDecimal());
        Assert.Equal(1L, await ScalarAsync(database, "SELECT count(*) FROM public.pritezo_table_order_cancellations WHERE table_no=5 AND NOT cancelled_all"));
        var kitchen = new RestaurantKitchenSettingsService(settings);
        // Settings are saved for user 1 and the "restaurant" kind, then read back under the same
        // pair; the copies value 2 must round-trip.
        await kitchen.Save(new RestaurantKitchenSettingsRequest(1, "restaurant", new() { [1] = "server|Kitchen" }, "tablet|Bar", 2, "dine_in"), default);
        Assert.Equal(2, Json(await kitchen.Get(1, "restaurant", default)).GetProperty("settings").GetProperty("copies").GetInt32());
    }

    [Fact]
    public async Task Pharmacy_item_is_saved_and_its_package_received()
    {
        await using var database = await TestDatabase.CreateAsync();
        var settings = await database.MigrateAsync();
        // The pharmacy record below attaches to this item 100.
        await ExecuteAsync(database, "INSERT INTO items(it_no,it_name,stateadded) VALUES(100,'بنادول',1)");
        // Run to completion before any pharmacy call, as the host would run it at start.
        await RunAsync(new PharmacyNavigationBootstrap(settings, NullLogger<PharmacyNavigationBootstrap>.Instance));
        // Keys live in memory only, so whatever the service protects during this test cannot be
        // unprotected after it.
        var pharmacy = new PharmacyService(settings, new EphemeralDataProtectionProvider());
        // A GS1 element string with application identifiers (01) GTIN, (17) expiry, (10) batch and
        // (21) serial; batch B42 is what Packages reports later.
        var scan = $"(01){Gtin}(17)271231(10)B42(21)SN0001";

        // Stores the GTIN and the barcode 6281000000001 with item 100; Items finds the record by
        // that barcode.
        await pharmacy.SaveItem(new PharmacyItemSave(1, 100, "Paracetamol", "500mg", "Tablet", "GSK", "REG-1", "SERIAL", Gtin, "6281000000001", true), default);
        var received = Json(await pharmacy.Receive(new PharmacyPackageReceive(1, 7, scan), default));

        Assert.Equal(100, received.GetProperty("itemNo").GetInt64());
        Assert.Equal("Paracetamol", Json(await pharmacy.Items(1, "6281000000001", default))[0].GetProperty("drugName").GetString());
        Assert.True(Json(await pharmacy.Resolve(1, scan, default)).GetProperty("available").GetBoolean());
        Assert.Equal("B42", Json(await pharmacy.Packages(1, Gtin, default))[0].GetProperty("batchNo").GetString());
        Assert.Equal("RECEIVE", Json(await pharmacy.Outbox(1, default))[0].GetProperty("operationType").GetString());
        // Receiving the very same scan a second time throws, so a package goes in only once.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pharmacy.Receive(new PharmacyPackageReceive(1, 7, scan), default));
    }

    [Fact]
    public async Task Dashboard_figures_reflect_a_posted_sale()
    {
        await using var database = await TestDatabase.CreateAsync();
        var settings = await database.MigrateAsync();
        // Item 100 has tax 15 and barcode price 20; the sale below of two units at 46 agrees with
        // 2 × 20 = 40 plus 15 percent, 6.
        await ExecuteAsync(database, """
INSERT INTO ad_report(act_no,re_arabic,vat_no) VALUES(1,'متجر الاختبار','300000000000003');
INSERT INTO items(it_no,it_name,texpercent,t_cost,stateadded) VALUES(100,'قلم',15,5,1);
INSERT INTO bar_items(it_no,bar_no,units,total,price_1,serial_no,def_state) VALUES(100,'100','1',1,20,1,1);
""");
        var gateway = new OracleSalesGateway(settings, new AccountSessionStore(settings));
        var line = new SaleLineRequest(100, "100", 2, null, 0);

        // Paid in cash with exactly 46 received, so the whole sale counts as cash sales.
        await gateway.PostSaleAsync(new SaleDraftRequest(Guid.NewGuid().ToString(), "till-1", 1, null, SaleMode.Retail, SalePaymentType.Cash, 46, null, null, [line], CashReceivedAmount: 46), default);

        // Today's figures for user 1 show the one posted invoice and its 46 in cash.
        var dashboard = await new DashboardService(settings).LoadAsync(1, DateTime.Today, DateTime.Today, null, null, default);
        Assert.Equal(1, dashboard.InvoiceCount);
        Assert.Equal(46m, dashboard.CashSales);
    }

    [Fact]
    public async Task Item_cleanup_deletes_the_approved_items_nothing_references_once()
    {
        await using var database = await TestDatabase.CreateAsync();
        var settings = await database.MigrateAsync();
        // Item 100 has a sale detail row that references it; item 101 has only its barcode row.
        await ExecuteAsync(database, """
INSERT INTO items(it_no,it_name) VALUES(100,'مباع'),(101,'غير مستخدم');
INSERT INTO bar_items(it_no,bar_no) VALUES(100,'100'),(101,'101');
INSERT INTO tafasil_sale(fs_no,it_no,total) VALUES(1,100,1);
""");
        var cleanup = new ItemCleanupDatabase(settings);
        var job = Guid.NewGuid();

        // Both are approved, but only 101 is deleted while 100 is counted as protected, leaving
        // one row in items.
        var result = await cleanup.DeleteApprovedAsync(job, [100, 101], default);

        Assert.Equal((1, 1), (result.DeletedCount, result.ProtectedCount));
        Assert.Equal(1L, await ScalarAsync(database, "SELECT count(*) FROM items"));
        // Running the same job id again with another list returns the first result unchanged, and
        // the job's journal holds that same result, compared as JSON text.
        Assert.Equal(Json(result).ToString(), Json(await cleanup.DeleteApprovedAsync(job, [101], default)).ToString());
        Assert.Equal(Json(result).ToString(), Json((await cleanup.ReadJournalAsync(job, default))!).ToString());
    }

    [Fact]
    public async Task Navigation_bootstraps_do_their_work_on_a_fresh_install()
    {
        await using var database = await TestDatabase.CreateAsync();
        var settings = await database.MigrateAsync();
        // The sale detail carries cost 7 against the item's cost 1; the last assertion expects
        // PurchaseCostBootstrap to have set the item's cost to 7.
        await ExecuteAsync(database, """
INSERT INTO items(it_no,it_name,t_cost) VALUES(100,'مورد',1);
INSERT INTO fwatir_sale(fs_no,type_op,f_delete) VALUES(1,5,1);
INSERT INTO tafasil_sale(fs_no,it_no,total,t_cost) VALUES(1,100,2,7);
""");
        // Only shortens the logger arguments of the bootstraps below.
        ILogger<T> Log<T>() => NullLogger<T>.Instance;

        // Each bootstrap is started and awaited in turn, so every one has finished before the next
        // begins and before the checks.
        await RunAsync(new ZatcaNavigationBootstrap(settings, Log<ZatcaNavigationBootstrap>()));
        await RunAsync(new DatabaseBackupNavigationBootstrap(settings, Log<DatabaseBackupNavigationBootstrap>()));
        await RunAsync(new OptionalSalesScreensBootstrap(settings, Log<OptionalSalesScreensBootstrap>()));
        await RunAsync(new SalonNavigationBootstrap(settings, Log<SalonNavigationBootstrap>()));
        await RunAsync(new AutoPartsNavigationBootstrap(settings, Log<AutoPartsNavigationBootstrap>()));
        await RunAsync(new PharmacyNavigationBootstrap(settings, Log<PharmacyNavigationBootstrap>()));
        await RunAsync(new WhatsAppCampaignBootstrap(settings, Log<WhatsAppCampaignBootstrap>()));
        await RunAsync(new ControlNavigationBootstrap(settings, Log<ControlNavigationBootstrap>()));
        await RunAsync(new PurchaseCostBootstrap(settings, Log<PurchaseCostBootstrap>()));

        // Seven window names; the query counts the distinct ones linked to user 1 in pr_users, so
        // each must exist and be granted to that user.
        string[] windows = ["zatca_link_settings", "database_backup", "stock_issue", "salon_tasks", "auto_parts_brands", "pharmacy_items", "reorder_alerts"];
        Assert.Equal((long)windows.Length, await ScalarAsync(database,
            $"SELECT count(DISTINCT w.w_namee) FROM app_window w JOIN pr_users p ON p.win_no=w.win_no AND p.us_no=1 WHERE w.w_namee IN ('{string.Join("','", windows)}')"));
        // Exactly one form row with this name, so it was added once and not duplicated.
        Assert.Equal(1L, await ScalarAsync(database, "SELECT count(*) FROM ad_form WHERE ad_name_e='Customer Marketing'"));
        Assert.Equal(7m, await ScalarAsync(database, "SELECT t_cost FROM items WHERE it_no=100"));
    }
}
