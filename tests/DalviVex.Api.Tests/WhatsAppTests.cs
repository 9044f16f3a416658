/*
 * Tests the WhatsApp pipeline end to end against a Python gateway that records the messages it
 * accepts and lists them at /messages. Each test opens a shop database through GatewayTests,
 * builds a container like the start's registrations, runs the schema bootstrap, and saves settings
 * pointing at the gateway with its sender and token. Operation events queued by
 * WhatsAppOperationNotifier are turned into wa_outbox rows by WhatsAppOperationWorker, and
 * WhatsAppDispatcher sends those rows and records status, retries and send logs. Tests start those
 * workers and poll the database until the expected value appears; xUnit's per-test instance gives
 * each test its own temp folder for generated files.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using DalviVex.Api.Contracts;
using DalviVex.Api.Data;
using DalviVex.Api.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DalviVex.Api.Tests;

// Starts stubs/whatsapp_gateway.py (the WhatsApp gateway stand-in) on a free port; its one account is its default sender and token.
public sealed class WhatsAppGatewayStub() : StubServer("whatsapp_gateway.py")
{
    /// <summary>
    /// The only sender and token the gateway accepts; the retry test's "wrong-token" is refused
    /// with an "invalid token" error.
    /// </summary>
    public const string Sender = "966500000001", Token = "pritezo-token";

    // The messages it accepted for one recipient.
    public async Task<JsonElement[]> MessagesAsync(string recipient)
    {
        using var http = new HttpClient();
        // Reads every message the gateway has accepted and filters by recipient, which the gateway
        // stores with a leading + such as "+966551000001", while wa_outbox keeps the number
        // without it.
        var list = await http.GetFromJsonAsync<JsonElement>(Url + "/messages");
        return list.GetProperty("messages").EnumerateArray().Where(x => x.GetProperty("recipient").GetString() == recipient).ToArray();
    }
}

// The WhatsApp services as the start registers them, on a shop from GatewayTests; the settings save points
// wa_gateway_cfg at the stand-in, and WhatsAppDispatcher runs as the host runs it.
public sealed class WhatsAppTests(WhatsAppGatewayStub gateway) : IClassFixture<WhatsAppGatewayStub>, IDisposable
{
    /// <summary>
    /// Holds the PDFs and reports generated during one test and is removed with the instance in
    /// Dispose.
    /// </summary>
    private readonly string output = Directory.CreateTempSubdirectory("pritezo-whatsapp-").FullName;

    public void Dispose() => Directory.Delete(output, true);

    /// <summary>
    /// The token parameter lets the retry test save settings the gateway refuses while every other
    /// setting stays the same.
    /// </summary>
    private async Task<ServiceProvider> OpenAsync(GatewayTests.Shop shop, string token = WhatsAppGatewayStub.Token)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["PostgreSQL:ConnectionString"] = shop.Database.ConnectionString,
            ["Reports:BrowserExecutable"] = "/usr/bin/chromium",
            ["Reports:OutputDirectory"] = output,
        }).Build());
        var host = new ReportStorageCleanupTests.Host(output);
        services.AddSingleton<IWebHostEnvironment>(host).AddSingleton<IHostEnvironment>(host).AddLogging();
        services.AddSingleton<AccountSessionStore>().AddScoped<IOracleSalesGateway, OracleSalesGateway>();
        services.AddSingleton<TabularExportService>().AddSingleton<PdfA3InvoiceService>().AddSingleton<InvoicePdfService>().AddSingleton<ReceiptPdfService>();
        services.AddScoped<WhatsAppCampaignService>().AddScoped<AccountStatementWhatsAppService>();
        services.AddSingleton<WhatsAppWakeSignal>().AddSingleton<WhatsAppOperationNotifier>();
        // Caps each call to the gateway at 12 seconds.
        services.AddHttpClient("WhatsAppGateway", client => client.Timeout = TimeSpan.FromSeconds(12));
        var provider = services.BuildServiceProvider();
        // Run to completion, as the host would at start, before the settings are saved.
        var schema = ActivatorUtilities.CreateInstance<WhatsAppSchemaBootstrap>(provider);
        await schema.StartAsync(default);
        await schema.ExecuteTask!;
        // BaseUrl points the saved configuration at the running gateway, with its account's sender
        // and the given token.
        await shop.Gateway.SaveWhatsAppSettingsAsync(new WhatsAppSettingsSaveRequest(1, "PRITEZO", WhatsAppGatewayStub.Sender, "shop", token,
            WhatsAppGatewayStub.Sender, "", true, BaseUrl: gateway.Url), default);
        return provider;
    }

    // Runs the hosted services until the query answers the value (or a minute has passed), then stops them; returns the last answer.
    private static async Task<object?> RunUntilAsync(GatewayTests.Shop shop, string sql, object value, params BackgroundService[] workers)
    {
        // Polls at most 600 times at 100 ms, about a minute; Equals compares boxed values, so the
        // expected value must be of the same type as the answer, e.g. 2L for a count.
        foreach (var worker in workers) await worker.StartAsync(default);
        var answer = await shop.ScalarAsync(sql);
        for (var tries = 0; !Equals(answer, value) && tries < 600; tries++)
        {
            await Task.Delay(100);
            answer = await shop.ScalarAsync(sql);
        }
        // The last answer is returned even on timeout, so the caller's assertion shows the value
        // actually reached.
        foreach (var worker in workers) await worker.StopAsync(default);
        return answer;
    }

    [Fact]
    public async Task A_posted_sale_sends_its_invoice_pdf_to_the_customer_and_is_marked_sent()
    {
        await using var shop = await GatewayTests.OpenShopAsync(accounts: true);
        await using var provider = await OpenAsync(shop);
        // The local mobile 0551000001 is the one the gateway later receives as +966551000001.
        var sale = await shop.Gateway.PostSaleAsync(GatewayTests.CashSale(shop.ItemNo, 1, 23m) with { MobileNo = "0551000001" }, default);

        // What the sale route does once the sale is posted.
        await provider.GetRequiredService<WhatsAppOperationNotifier>().EnqueueAsync("SALE", sale.SaleNo, 1, false, default);
        // Both workers are needed: the operation worker turns the event into an outbox row and the
        // dispatcher sends it.
        Assert.Equal("SENT", await RunUntilAsync(shop, $"SELECT status FROM wa_outbox WHERE source_type='SALE' AND source_id={sale.SaleNo}", "SENT",
            ActivatorUtilities.CreateInstance<WhatsAppOperationWorker>(provider), ActivatorUtilities.CreateInstance<WhatsAppDispatcher>(provider)));

        var message = Assert.Single(await gateway.MessagesAsync("+966551000001"));
        // Sent as a document from the shop's sender, with the invoice number in the message text.
        Assert.Equal(("document", WhatsAppGatewayStub.Sender), (message.GetProperty("doctype").GetString(), message.GetProperty("sender").GetString()));
        Assert.Contains(sale.InvoiceNo, message.GetProperty("message").GetString());
        var pdf = await File.ReadAllBytesAsync(provider.GetRequiredService<InvoicePdfService>().GetExistingPath(sale.SaleNo)!);
        // The gateway reports the lowercase hex SHA-256 of what it received, which must match the
        // invoice PDF on disk.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(pdf)), message.GetProperty("sha256").GetString());
        Assert.NotNull(await shop.ScalarAsync($"SELECT sent_at FROM wa_outbox WHERE source_id={sale.SaleNo}"));
        // Sending fills sent_at on the outbox row and marks the originating event DONE.
        Assert.Equal("DONE", await shop.ScalarAsync($"SELECT status FROM wa_operation_event WHERE source_id={sale.SaleNo}"));
    }

    [Fact]
    public async Task A_sale_returns_and_a_receipts_events_queue_the_document_of_their_own_kind_and_number()
    {
        await using var shop = await GatewayTests.OpenShopAsync(accounts: true);
        await using var provider = await OpenAsync(shop);
        var region = await shop.Gateway.SaveSimpleMasterAsync("customer_group", new SimpleMasterSaveRequest(1, null, "الرياض"), default);
        var customer = await shop.Gateway.SavePartyAsync(GatewayTests.Party(3, "عميل السند", region.No) with { Mobile = "0551000006" }, default);
        var sale = await shop.Gateway.PostSaleAsync(GatewayTests.CashSale(shop.ItemNo, 2, 46m) with { MobileNo = "0551000007" }, default);
        var back = await shop.Gateway.PostSaleReturnAsync(new SaleReturnRequest(Guid.NewGuid().ToString(), "test", 1, sale.SaleNo,
            [new SaleReturnLineRequest(shop.ItemNo, GatewayTests.Shop.Barcode, 1)]), default);
        var receipt = await shop.Gateway.PostReceiptAsync(new ReceiptRequest(Guid.NewGuid().ToString(), 1, customer.No, 40m, null), default);

        // The receipt and the sale share a number here, which is why the queries below also filter
        // on source_type.
        Assert.Equal(sale.SaleNo, receipt.ReceiptNo);

        // What the return and receipt routes queue once they are posted.
        var notifier = provider.GetRequiredService<WhatsAppOperationNotifier>();
        await notifier.EnqueueAsync("SALE_RETURN", back.ReturnNo, 1, false, default);
        await notifier.EnqueueAsync("RECEIPT", receipt.ReceiptNo, 1, false, default);
        // Only the operation worker runs, so rows are queued but not sent; one row per event gives
        // a count of 2.
        Assert.Equal(2L, await RunUntilAsync(shop, "SELECT count(*) FROM wa_outbox", 2L, ActivatorUtilities.CreateInstance<WhatsAppOperationWorker>(provider)));

        // The receipt goes to the customer's mobile 0551000006 as 966551000006, with the receipt
        // PDF's path as media_url.
        Assert.Equal($"966551000006|{provider.GetRequiredService<ReceiptPdfService>().GetExistingPath(receipt.ReceiptNo)}",
            await shop.ScalarAsync($"SELECT concat_ws('|', phone_e164, media_url) FROM wa_outbox WHERE source_type = 'RECEIPT' AND source_id = {receipt.ReceiptNo}"));
        // The caption shows the receipt's serial, not its ReceiptNo.
        Assert.Contains($"سند قبض رقم {receipt.ReceiptSerial}", (string)(await shop.ScalarAsync("SELECT media_caption FROM wa_outbox WHERE source_type = 'RECEIPT'"))!);
        Assert.Contains("مرتجع مبيعات رقم", (string)(await shop.ScalarAsync($"SELECT media_caption FROM wa_outbox WHERE source_type = 'SALE_RETURN' AND source_id = {back.ReturnNo}"))!);
    }

    [Fact]
    public async Task A_message_the_gateway_refuses_is_retried_with_backoff_and_then_marked_failed()
    {
        await using var shop = await GatewayTests.OpenShopAsync();
        await using var provider = await OpenAsync(shop, token: "wrong-token");
        // A NEW text row inserted straight into the outbox, with no operation event behind it.
        await shop.ScalarAsync("INSERT INTO wa_outbox(cfg_id,phone_e164,msg_type,text_body,status,created_at) VALUES(1,'966551000002','text','مرحبا','NEW',now())");
        var dispatcher = ActivatorUtilities.CreateInstance<WhatsAppDispatcher>(provider);

        // Four rounds: after round n, retries is n, the status is RETRY and the next attempt lies
        // about 2^n minutes ahead (2, 4, 8, 16); next_attempt_at is then made due and a new
        // dispatcher instance is created for the next run.
        for (var tries = 1; tries < 5; tries++)
        {
            Assert.Equal(tries, await RunUntilAsync(shop, "SELECT retries FROM wa_outbox", tries, dispatcher));
            Assert.Equal("RETRY", await shop.ScalarAsync("SELECT status FROM wa_outbox"));
            Assert.Equal(1 << tries, (int)await shop.NumberAsync("SELECT round(extract(epoch FROM next_attempt_at - now()) / 60) FROM wa_outbox"));
            await shop.ScalarAsync("UPDATE wa_outbox SET next_attempt_at = now()");
            dispatcher = ActivatorUtilities.CreateInstance<WhatsAppDispatcher>(provider);
        }
        // The fifth refusal marks the row FAILED with the gateway's error, five send-log rows
        // exist, one per attempt, and nothing reached the recipient.
        Assert.Equal("FAILED", await RunUntilAsync(shop, "SELECT status FROM wa_outbox", "FAILED", dispatcher));

        Assert.Contains("invalid token", (string)(await shop.ScalarAsync("SELECT error_msg FROM wa_outbox"))!);
        Assert.Equal(5L, await shop.ScalarAsync("SELECT count(*) FROM wa_send_log"));
        Assert.Empty(await gateway.MessagesAsync("+966551000002"));
    }

    [Fact]
    public async Task A_campaigns_recipients_are_previewed_and_the_campaign_is_sent()
    {
        await using var shop = await GatewayTests.OpenShopAsync(accounts: true);
        await using var provider = await OpenAsync(shop);
        var region = await shop.Gateway.SaveSimpleMasterAsync("customer_group", new SimpleMasterSaveRequest(1, null, "الرياض"), default);
        var customer = await shop.Gateway.SavePartyAsync(GatewayTests.Party(3, "عميل الحملة", region.No) with { Mobile = "0551000003" }, default);
        var campaigns = provider.GetRequiredService<WhatsAppCampaignService>();

        // The "customers" preview returns the single customer, with the local mobile normalised to
        // 966551000003.
        var recipient = Assert.Single(await campaigns.PreviewAsync(1, "customers", null, null, null, null, null, default));
        Assert.Equal((customer.No, "966551000003"), (recipient.CustomerNo, recipient.Phone));
        // One phone is queued; the dispatcher then sends it as a plain text message whose body is
        // the campaign text.
        Assert.Equal(1, (await campaigns.SendAsync(new WhatsAppCampaignRequest(1, "عروض نهاية الأسبوع", "", [recipient.Phone], []), default)).Queued);
        Assert.Equal("SENT", await RunUntilAsync(shop, "SELECT status FROM wa_outbox", "SENT", ActivatorUtilities.CreateInstance<WhatsAppDispatcher>(provider)));

        var message = Assert.Single(await gateway.MessagesAsync("+966551000003"));
        Assert.Equal(("text", "عروض نهاية الأسبوع"), (message.GetProperty("doctype").GetString(), message.GetProperty("message").GetString()));
    }

    [Fact]
    public async Task An_account_statement_is_queued_for_the_customer_as_a_pdf()
    {
        await using var shop = await GatewayTests.OpenShopAsync(accounts: true);
        await using var provider = await OpenAsync(shop);
        var region = await shop.Gateway.SaveSimpleMasterAsync("customer_group", new SimpleMasterSaveRequest(1, null, "الرياض"), default);
        var customer = await shop.Gateway.SavePartyAsync(GatewayTests.Party(3, "عميل الكشف", region.No) with { Mobile = "0551000004" }, default);
        await shop.Gateway.PostReceiptAsync(new ReceiptRequest(Guid.NewGuid().ToString(), 1, customer.No, 40m, null), default);

        // The statement is only queued: no dispatcher runs, so the row stays NEW.
        await provider.GetRequiredService<AccountStatementWhatsAppService>().SendAsync(shop.Gateway, provider.GetRequiredService<TabularExportService>(),
            provider.GetRequiredService<IConfiguration>(), new AccountStatementWhatsAppRequest(1, customer.No, DateTime.Today.AddDays(-30), DateTime.Today, null, ""), default);

        Assert.Equal("966551000004|media|ACCOUNT_STATEMENT|NEW", await shop.ScalarAsync("SELECT concat_ws('|', phone_e164, msg_type, source_type, status) FROM wa_outbox"));
        // media_url is a local file path, and the file starts with the PDF signature %PDF.
        var pdf = await File.ReadAllBytesAsync((string)(await shop.ScalarAsync("SELECT media_url FROM wa_outbox"))!);
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
    }

    [Fact]
    public void A_wrong_phone_number_is_refused_by_the_formatter()
    {
        // Spaces are dropped and the leading 0 becomes 966; too short (0551) or too long inputs
        // give an empty string.
        Assert.Equal("966551000005", WhatsAppPhoneNumberFormatter.NormalizeRecipient("055 100 0005"));
        Assert.Equal("", WhatsAppPhoneNumberFormatter.NormalizeRecipient("0551"));
        Assert.Equal("", WhatsAppPhoneNumberFormatter.NormalizeRecipient("+96655100000512345"));
        // The gateway form puts + before the normalised recipient; "12" gives "+" alone,
        // consistent with it normalising to empty.
        Assert.Equal("+", WhatsAppDispatcher.BuildGatewayNumbers(WhatsAppGatewayStub.Sender, "12").Recipient);
    }
}
