/*
 * Runs the API in process with WebApplicationFactory, giving each test its own new database and
 * using the PlatformStub fixture shared by the class. The tests sign in over HTTP and check
 * migration status, authentication, platform gating, per-user and per-activity refusals, direct
 * printing and the agent download. The print tests look for the sent bytes in the job files the
 * printer queues write under PRITEZO_PRINT_OUT. Each Api instance gets its own temporary reports
 * directory, which is removed on dispose.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DalviVex.Api.Contracts;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace DalviVex.Api.Tests;

// The start (src/DalviVex.Api/Program.cs) over HTTP: a fresh database migrated at start, the platform stand-in, the stand-in printers.
public sealed class ApiStartTests(PlatformStub platform) : IClassFixture<PlatformStub>
{
    /// <summary>
    /// One host per instance. The optional settings are added after the fixed ones, so a key
    /// present in both takes the value from settings.
    /// </summary>
    internal sealed class Api(string connectionString, string platformUrl, IConfiguration? settings = null) : WebApplicationFactory<global::Program>
    {
        // LocalPreview keeps the scheduled workers (backups, Drive, WhatsApp) out: they share this process's App_Data
        // settings with the backup tests.
        protected override void ConfigureWebHost(IWebHostBuilder builder) =>
            builder.UseSetting("LocalPreview", "true").ConfigureAppConfiguration((_, configuration) => configuration.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["PostgreSQL:ConnectionString"] = connectionString,
                ["Platform:BaseUrl"] = platformUrl,
                ["Reports:OutputDirectory"] = Reports
            }).AddInMemoryCollection(settings?.AsEnumerable()));

        /// <summary>
        /// Created when the factory is constructed, before the host reads Reports:OutputDirectory.
        /// </summary>
        public string Reports { get; } = Directory.CreateTempSubdirectory("pritezo-api-").FullName;

        public override async ValueTask DisposeAsync()
        {
            // The host is disposed first, so nothing is still writing into the directory when it
            // is deleted.
            await base.DisposeAsync();
            Directory.Delete(Reports, true);
        }
    }

    // Whether a job of the stand-in queue (stubs/printers.sh) holds these bytes; other tests print to the same queues.
    private static async Task<bool> QueuedAsync(string queue, byte[] document)
    {
        var jobs = Environment.GetEnvironmentVariable("PRITEZO_PRINT_OUT") ?? "/tmp/pritezo-print";
        // Up to 150 checks 100 ms apart, about 15 seconds in all; a file's length is compared
        // before its bytes are read.
        for (var i = 0; i < 150; i++, await Task.Delay(100))
            if (Directory.GetFiles(jobs, queue + "-*.prn").Any(x => new FileInfo(x).Length == document.Length && File.ReadAllBytes(x).SequenceEqual(document))) return true;
        return false;
    }

    internal static async Task<HttpClient> SignInAsync(HttpClient client)
    {
        // The account these tests sign in with. The session token from the answer becomes the
        // client's bearer header, and the same client is returned.
        using var login = await client.PostAsJsonAsync("/api/auth/login", new { userName = "1", password = "1357" });
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        var token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sessionToken").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    [Fact]
    public async Task Starts_and_migrates_a_fresh_database()
    {
        await using var database = await TestDatabase.CreateAsync();
        await using var api = new Api(database.ConnectionString, platform.Url);
        var client = await SignInAsync(api.CreateClient());

        var status = await client.GetFromJsonAsync<JsonElement>("/api/system/database-migrations/status");

        Assert.True(status.GetProperty("ready").GetBoolean());
        Assert.Equal(JsonValueKind.Null, status.GetProperty("error").ValueKind);
    }

    [Fact]
    public async Task A_signed_in_token_opens_a_protected_route_and_no_token_is_refused()
    {
        await using var database = await TestDatabase.CreateAsync();
        await using var api = new Api(database.ConnectionString, platform.Url);
        var anonymous = api.CreateClient();
        var client = await SignInAsync(api.CreateClient());

        // The same route with and without the bearer token, expected to give 200 and 401.
        using var open = await client.GetAsync("/api/erp/parties/setup?userNo=1");
        using var refused = await anonymous.GetAsync("/api/erp/parties/setup?userNo=1");

        Assert.Equal(HttpStatusCode.OK, open.StatusCode);
        // The answer's defaultActivityNo is expected to be 1.
        Assert.Equal(1, (await open.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("defaultActivityNo").GetInt64());
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task A_gated_mutation_is_refused_with_the_platforms_answer()
    {
        await using var database = await TestDatabase.CreateAsync();
        await using var api = new Api(database.ConnectionString, platform.Url);
        var client = await SignInAsync(api.CreateClient());

        // The receipt should be refused with 402 and the platform's Arabic text in the detail
        // property.
        using var receipt = await client.PostAsJsonAsync("/api/receipts", new { requestId = "r1", userNo = 1, customerNo = 1, amount = 5m });

        Assert.Equal(HttpStatusCode.PaymentRequired, receipt.StatusCode);
        Assert.Equal("لا يوجد اشتراك مدفوع لهذا التثبيت.", (await receipt.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("detail").GetString());
    }

    [Fact]
    public async Task A_mutation_on_behalf_of_another_user_than_the_signed_in_one_is_refused()
    {
        await using var database = await TestDatabase.CreateAsync();
        await using var api = new Api(database.ConnectionString, platform.Url);
        var client = await SignInAsync(api.CreateClient());

        // Signed in as user 1 but naming userNo 2, which should give 403 with the text in a
        // message property rather than detail.
        using var party = await client.PostAsJsonAsync("/api/erp/parties", new { userNo = 2, partyType = 3, name = "Test" });

        Assert.Equal(HttpStatusCode.Forbidden, party.StatusCode);
        Assert.Equal("هوية المستخدم لا تطابق الجلسة.", (await party.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
    }

    [Fact]
    public async Task A_retail_shops_session_is_refused_on_a_salon_route_and_a_salon_shops_is_not()
    {
        await using var database = await TestDatabase.CreateAsync();
        await using var api = new Api(database.ConnectionString, platform.Url);
        var client = await SignInAsync(api.CreateClient());

        // Before the update the shop's activity is retail and the salon route is forbidden. The
        // update sets every type_report row to salon, and the same token then gets 200, so the
        // check follows the stored activity rather than the state at sign-in.
        using var retail = await client.GetAsync("/api/salon/technicians?userNo=1");
        await using (var cn = new NpgsqlConnection(database.ConnectionString))
        {
            await cn.OpenAsync();
            await using var update = new NpgsqlCommand("UPDATE type_report SET business_activity = 'salon'", cn);
            await update.ExecuteNonQueryAsync();
        }
        using var salon = await client.GetAsync("/api/salon/technicians?userNo=1");

        Assert.Equal(HttpStatusCode.Forbidden, retail.StatusCode);
        Assert.Equal(HttpStatusCode.OK, salon.StatusCode);
    }

    [Fact]
    public async Task A_barcode_label_prints_to_the_named_queue()
    {
        // A shop database from GatewayTests that already has an item and barcode, not an empty
        // one.
        await using var shop = await GatewayTests.OpenShopAsync();
        await using var api = new Api(shop.Database.ConnectionString, platform.Url);
        var client = await SignInAsync(api.CreateClient());

        using var response = await client.PostAsJsonAsync("/api/erp/barcode-labels?userNo=1", new { userNo = 1, itemNo = shop.ItemNo, barcode = GatewayTests.Shop.Barcode,
            count = 1, labelWidthMm = 40, labelHeightMm = 25, codeType = "CODE128", showItemName = true, directPrint = true, printerName = "Zebra_ZPL_Label" });

        var label = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(label.GetProperty("printed").GetBoolean());
        // The PDF served at pdfUrl must match, byte for byte, a job file of the named queue.
        Assert.True(await QueuedAsync("Zebra_ZPL_Label", await client.GetByteArrayAsync(label.GetProperty("pdfUrl").GetString())));
    }

    [Fact]
    public async Task A_quote_prints_to_the_named_queue()
    {
        await using var shop = await GatewayTests.OpenShopAsync();
        // The quote is saved through the gateway before the API starts, so the print route finds
        // it by QuoteNo.
        var quote = await shop.Gateway.SaveQuoteAsync(new QuoteDraftRequest(null, 1, null, "عميل عرض", "0551234567", "", SaleMode.Retail, "",
            [new QuoteLineRequest(shop.ItemNo, GatewayTests.Shop.Barcode, 1, 23m)]), CancellationToken.None);
        await using var api = new Api(shop.Database.ConnectionString, platform.Url);
        var client = await SignInAsync(api.CreateClient());

        using var response = await client.PostAsJsonAsync($"/api/quotes/{quote.QuoteNo}/print?userNo=1", new { printerName = "XPrinter_TSPL_Label", copies = 1, directPrint = true });

        Assert.True((await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("printed").GetBoolean());
        // The bytes compared are the PDF the API wrote under its reports directory, as
        // quotes/quote-{QuoteNo}.pdf.
        Assert.True(await QueuedAsync("XPrinter_TSPL_Label", await File.ReadAllBytesAsync(Path.Combine(api.Reports, "quotes", $"quote-{quote.QuoteNo}.pdf"))));
    }

    [Fact]
    public async Task The_print_agent_download_is_the_zipped_agent()
    {
        await using var database = await TestDatabase.CreateAsync();
        await using var api = new Api(database.ConnectionString, platform.Url);
        var client = await SignInAsync(api.CreateClient());

        // The archive must hold the agent's library and the executable named for the platform the
        // test runs on.
        using var zip = new ZipArchive(await client.GetStreamAsync("/api/local-print-agent/download"));

        Assert.Contains(zip.Entries, x => x.Name == "Pritezo.LocalPrintAgent.dll");
        Assert.Contains(zip.Entries, x => x.Name == (OperatingSystem.IsWindows() ? "Pritezo.LocalPrintAgent.exe" : "Pritezo.LocalPrintAgent"));
    }
}
