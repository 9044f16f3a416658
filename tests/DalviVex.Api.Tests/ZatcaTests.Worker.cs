/*
 * Runs ZatcaWorker against a fresh database and the portal at portal.Url, following sales posted
 * through the gateway through signing, sending, rejection and retry. OnboardAsync takes the unit
 * to its production CSID and saves an item to sell. SellAsync posts one-unit cash sales.
 * StatusAsync reads back the sale's ZATCA status, its latest outbox status and its attempt count,
 * while RunWorkerAsync starts the worker and pulses it until a condition holds. Each test builds
 * its own database and service provider and onboards before selling. Sending is switched through
 * the gateway's sending settings or through ZatcaConnectionLifecycleService.
 */
using DalviVex.Api.Contracts;
using DalviVex.Api.Data;
using DalviVex.Api.Zatca;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace DalviVex.Api.Tests;

// The sales the gateway posts, signed and sent by ZatcaWorker (run as the start's hosted service runs it).
public sealed partial class ZatcaTests
{
    /// <summary>
    /// Barcode of the single unit that OnboardAsync saves and SellAsync sells.
    /// </summary>
    private const string Barcode = "6281000000011";

    [Fact]
    public async Task The_worker_signs_posted_sales_and_records_ZATCAs_answer()
    {
        await using var database = await CreateDatabaseAsync();
        await using var services = Services(database.ConnectionString, portal.Url);
        var item = await OnboardAsync(services);
        var gateway = services.GetRequiredService<IOracleSalesGateway>();
        // Sending is switched on first; with it off, the worker only signs, as the next test
        // shows.
        Assert.True((await gateway.SaveZatcaSendingSettingsAsync(new ZatcaSendingSaveRequest(User, true), default)).Enabled);

        // A sale without a buyer VAT number is reported, and one with a buyer VAT number is
        // cleared.
        var simplified = await SellAsync(services, item, null);
        var standard = await SellAsync(services, item, "311111111100003");
        // Before the worker runs, a sale is READY, with a READY outbox row and no attempts.
        Assert.Equal(("READY", "READY", 0L), await StatusAsync(database, simplified));
        await RunWorkerAsync(services, async () => (await StatusAsync(database, simplified)).Outbox == "COMPLETED" && (await StatusAsync(database, standard)).Outbox == "COMPLETED");

        Assert.Equal(("REPORTED", "COMPLETED", 1L), await StatusAsync(database, simplified));
        Assert.Equal(("CLEARED", "COMPLETED", 1L), await StatusAsync(database, standard));
        await using var cn = new NpgsqlConnection(database.ConnectionString);
        await cn.OpenAsync();
        // Joins the sale to its attempts. With a single attempt this yields one row, read once
        // below.
        await using var c = new NpgsqlCommand("""
SELECT f.zatca_xml,f.zatca_invoice_hash,f.zatca_qr_base64,a.submission_type,a.response_status,a.result_status,a.request_hash
  FROM fwatir_sale f JOIN zatca_submission_attempts a ON a.invoice_no=f.fs_no WHERE f.fs_no=@s
""", cn);
        c.Parameters.AddWithValue("s", simplified);
        await using var r = await c.ExecuteReaderAsync();
        Assert.True(await r.ReadAsync());
        Assert.Contains("<ds:SignatureValue>", r.GetString(0));
        Assert.Contains("<cbc:ID>QR</cbc:ID>", r.GetString(0));
        var qr = Convert.FromBase64String(r.GetString(2));
        var tags = new List<int>();
        // The QR is a run of tag, length, value records, so each step skips 2 + length bytes. For
        // example, tag 1 with length 10 moves i from 0 to 12, where the next tag byte starts.
        for (var i = 0; i < qr.Length; i += 2 + qr[i + 1]) tags.Add(qr[i]);
        Assert.Equal([1, 2, 3, 4, 5, 6, 7, 8, 9], tags);
        // The attempt's request hash must equal the invoice hash saved on the sale.
        Assert.Equal(("REPORTING", 200, "REPORTED", r.GetString(1)), (r.GetString(3), r.GetInt32(4), r.GetString(5), r.GetString(6)));
        var simplifiedHash = r.GetString(1);
        // Npgsql allows one open reader per connection, so the reader is closed before the next
        // command runs on the same connection.
        await r.CloseAsync();

        // The second invoice carries the first one's hash as its previous-invoice hash (PIH).
        await using var next = new NpgsqlCommand("SELECT zatca_xml FROM fwatir_sale WHERE fs_no=@s", cn);
        next.Parameters.AddWithValue("s", standard);
        // Picks the AdditionalDocumentReference whose first child holds PIH, then reads its
        // embedded binary object.
        var pih = System.Xml.Linq.XDocument.Parse((string)(await next.ExecuteScalarAsync())!).Descendants()
            .First(x => x.Name.LocalName == "AdditionalDocumentReference" && x.Elements().First().Value == "PIH");
        Assert.Equal(simplifiedHash, pih.Descendants().First(x => x.Name.LocalName == "EmbeddedDocumentBinaryObject").Value);
    }

    [Fact]
    public async Task A_tampered_invoice_is_rejected_and_left_for_the_operator_while_an_unreachable_portal_is_retried()
    {
        await using var database = await CreateDatabaseAsync();
        await using var services = Services(database.ConnectionString, portal.Url);
        var item = await OnboardAsync(services);
        var gateway = services.GetRequiredService<IOracleSalesGateway>();
        await gateway.SaveZatcaSendingSettingsAsync(new ZatcaSendingSaveRequest(User, true), default);
        var sale = await SellAsync(services, item, null);

        // With sending switched off the worker signs the invoice and keeps it; then its signed XML is altered.
        await gateway.SaveZatcaSendingSettingsAsync(new ZatcaSendingSaveRequest(User, false), default);
        // With sending off, the worker stops at PENDING: the invoice is signed and kept, not sent.
        await RunWorkerAsync(services, async () => (await StatusAsync(database, sale)).Sale == "PENDING");
        await using (var cn = new NpgsqlConnection(database.ConnectionString))
        {
            await cn.OpenAsync();
            // Only XML that still holds the replaced text is touched. Exactly one row must change,
            // which proves the signed XML contained that text.
            await using var tamper = new NpgsqlCommand("UPDATE fwatir_sale SET zatca_xml=replace(zatca_xml,'>شركة بريتيزو التجريبية<','>شركة أخرى<') WHERE fs_no=@s AND zatca_xml LIKE '%>شركة بريتيزو التجريبية<%'", cn);
            tamper.Parameters.AddWithValue("s", sale);
            Assert.Equal(1, await tamper.ExecuteNonQueryAsync());
        }
        await gateway.SaveZatcaSendingSettingsAsync(new ZatcaSendingSaveRequest(User, true), default);
        await RunWorkerAsync(services, async () => (await StatusAsync(database, sale)).Outbox == "FAILED");

        // A refusal is final: the invoice is REJECTED with ZATCA's reasons and the worker does not claim it again.
        Assert.Equal(("REJECTED", "FAILED", 1L), await StatusAsync(database, sale));
        // The single attempt failed with ZATCA_REPORTING_REJECTED_400, and its message carries
        // both the invalid-hash reason and the QR tag 1 mismatch.
        var attempt = (await gateway.GetZatcaInvoiceAttemptsAsync(sale, User, default)).Single();
        Assert.Equal(("FAILED", "ZATCA_REPORTING_REJECTED_400"), (attempt.ResultStatus, attempt.ErrorCode));
        Assert.Contains("invalid-invoice-hash", attempt.ErrorMessage);
        Assert.Contains("QR code tag 1 does not match", attempt.ErrorMessage);
        // Asked for this sale, ClaimAsync returns nothing, so the worker never picks up a rejected
        // invoice on its own.
        Assert.Empty(await services.GetRequiredService<ZatcaRepository>().ClaimAsync("test", 10, default, sale));

        // Queued again by the operator, it is signed anew from the sale and reported.
        Assert.Equal("QUEUED", (await gateway.RetryZatcaInvoiceAsync(sale, new ZatcaInvoiceActionRequest(User), default)).DiagnosticCode);
        // The retry makes a second attempt, which succeeds.
        await RunWorkerAsync(services, async () => (await StatusAsync(database, sale)).Outbox == "COMPLETED");
        Assert.Equal(("REPORTED", "COMPLETED", 2L), await StatusAsync(database, sale));

        // An unreachable portal is a transient failure: the invoice is rescheduled, then reported once the portal answers.
        var later = await SellAsync(services, item, null);
        // A provider pointed at a free local port, where nothing listens, cannot connect. It is
        // disposed after its run, and the main provider then completes the send.
        await using (var unreachable = Services(database.ConnectionString, $"http://127.0.0.1:{PlatformIntegrationServiceTests.FreePort()}"))
            await RunWorkerAsync(unreachable, async () => (await StatusAsync(database, later)).Outbox == "RETRY_SCHEDULED");
        // One failed attempt leaves both the sale and the outbox at RETRY_SCHEDULED; the next run
        // reports it on the second attempt.
        Assert.Equal(("RETRY_SCHEDULED", "RETRY_SCHEDULED", 1L), await StatusAsync(database, later));
        await RunWorkerAsync(services, async () => (await StatusAsync(database, later)).Outbox == "COMPLETED");
        Assert.Equal(("REPORTED", "COMPLETED", 2L), await StatusAsync(database, later));
    }

    [Fact]
    public async Task Pausing_the_connection_stops_sending_and_resuming_sends_what_was_signed_meanwhile()
    {
        await using var database = await CreateDatabaseAsync();
        await using var services = Services(database.ConnectionString, portal.Url);
        var item = await OnboardAsync(services);
        var lifecycle = services.GetRequiredService<ZatcaConnectionLifecycleService>();
        var repository = services.GetRequiredService<ZatcaRepository>();

        // Resuming sets the connection ACTIVE, with sending and auto-send both on.
        var active = await lifecycle.ResumeAsync(new ZatcaLifecycleActionRequest(User, "بدء الإرسال بعد شهادة الإنتاج", "استئناف الربط"), default);
        Assert.Equal(("ACTIVE", true, true), (active.Status, active.Enabled, active.AutoSend));
        var queued = await SellAsync(services, item, null);
        Assert.Equal(("READY", "READY", 0L), await StatusAsync(database, queued));

        // Pausing cancels the READY outbox row of the sale queued before the pause.
        var paused = await lifecycle.PauseAsync(new ZatcaLifecycleActionRequest(User, "صيانة الربط مع زاتكا", "إيقاف الربط"), default);
        Assert.Equal(("PAUSED", false, false), (paused.Status, paused.Enabled, paused.AutoSend));
        Assert.Equal("CANCELLED", (await StatusAsync(database, queued)).Outbox);
        var meanwhile = await SellAsync(services, item, null);
        // This queue item is built only to ask whether auto-send is on, which it is not while
        // paused.
        Assert.False(await repository.AutoSendEnabledAsync(new ZatcaQueueItem(0, meanwhile, Guid.Empty, "INVOICE", "REPORTING", 0, "SIMULATION"), default));
        // While paused, the worker signs the new sale to PENDING but leaves its outbox row READY
        // with no attempts.
        await RunWorkerAsync(services, async () => (await StatusAsync(database, meanwhile)).Sale == "PENDING");
        Assert.Equal(("PENDING", "READY", 0L), await StatusAsync(database, meanwhile));

        var resumed = await lifecycle.ResumeAsync(new ZatcaLifecycleActionRequest(User, "انتهت صيانة الربط", "استئناف الربط"), default);
        Assert.Equal(("ACTIVE", true, true), (resumed.Status, resumed.Enabled, resumed.AutoSend));
        // Resuming sends the sale signed during the pause. The first sale's cancelled row is not
        // revived and never gets an attempt.
        await RunWorkerAsync(services, async () => (await StatusAsync(database, meanwhile)).Outbox == "COMPLETED");
        Assert.Equal(("REPORTED", "COMPLETED", 1L), await StatusAsync(database, meanwhile));
        Assert.Equal("CANCELLED", (await StatusAsync(database, queued)).Outbox);
        Assert.Equal(0L, (await StatusAsync(database, queued)).Attempts);
    }

    // The unit onboarded up to its production CSID, and an item to sell (100 SAR plus 15% VAT).
    private static async Task<long> OnboardAsync(IServiceProvider services)
    {
        // One scope for the whole onboarding, so its scoped services are shared across the steps.
        using var scope = services.CreateScope();
        await SetUpAsync(scope.ServiceProvider);
        var onboarding = scope.ServiceProvider.GetRequiredService<ZatcaOnboardingService>();
        var compliance = scope.ServiceProvider.GetRequiredService<ZatcaComplianceTestService>();
        // Runs the steps in order: the CSR, then the compliance CSID, then every listed compliance
        // test generated, signed and submitted, and last the production CSID.
        await onboarding.GenerateCsrAsync(User, default);
        await onboarding.RequestComplianceCsidAsync(new ZatcaComplianceCsidRequest(User, "123345"), default);
        foreach (var test in await compliance.GetAsync(User, default))
        {
            await compliance.GenerateAsync(new ZatcaComplianceRunRequest(User, test.TestCode), default);
            await compliance.SignAndSubmitAsync(new ZatcaComplianceSubmitRequest(User, test.TestCode), default);
        }
        await onboarding.RequestProductionCsidAsync(new ZatcaProductionCsidRequest(User), default);
        var gateway = scope.ServiceProvider.GetRequiredService<IOracleSalesGateway>();
        // 115 inclusive, 100 net and 15 % VAT, matching the 115 cash that SellAsync pays.
        var category = await gateway.SaveInventoryReferenceAsync("tasnif", new InventoryReferenceSaveRequest(User, null, "مشروبات", "", 1, 0, true, true, false, 1m), default);
        return (await gateway.SaveAdminItemAsync(new ItemAdminSaveRequest(User, null, "قهوة عربية", "Arabic coffee", "1001", 1, category.No, 1, 50m, 115m, 100m, 15m, true, false,
            [new ItemUnitSaveRequest(Barcode, 1, 1m, 100m, 100m, true)]), default)).ItemNo;
    }

    /// <summary>
    /// Posts one unit for 115 cash under a fresh Guid key and returns the sale number.
    /// </summary>
    private static async Task<long> SellAsync(IServiceProvider services, long item, string? buyerVat) =>
        (await services.GetRequiredService<IOracleSalesGateway>().PostSaleAsync(new SaleDraftRequest(Guid.NewGuid().ToString(), "zatca-test", User, null,
            SaleMode.Retail, SalePaymentType.Cash, 115m, null, buyerVat, [new SaleLineRequest(item, Barcode, 1m, null, 0m)]), default)).SaleNo;

    // The sale's ZATCA status, its outbox row's status and how many submissions were made.
    private static async Task<(string? Sale, string? Outbox, long Attempts)> StatusAsync(TestDatabase database, long sale)
    {
        await using var cn = new NpgsqlConnection(database.ConnectionString);
        await cn.OpenAsync();
        // Takes only the newest outbox row by id, since a retried sale can have several. The two
        // statuses may be null and come back as null.
        await using var c = new NpgsqlCommand("""
SELECT f.zatca_status,(SELECT o.status FROM zatca_outbox o WHERE o.invoice_no=f.fs_no ORDER BY o.id DESC LIMIT 1),
       (SELECT count(*) FROM zatca_submission_attempts a WHERE a.invoice_no=f.fs_no)
  FROM fwatir_sale f WHERE f.fs_no=@s
""", cn);
        c.Parameters.AddWithValue("s", sale);
        await using var r = await c.ExecuteReaderAsync();
        Assert.True(await r.ReadAsync());
        return (r.IsDBNull(0) ? null : r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1), r.GetInt64(2));
    }

    // Runs ZatcaWorker, waking it until the condition holds (at most 30 s), then stops it.
    private static async Task RunWorkerAsync(IServiceProvider services, Func<Task<bool>> done)
    {
        // A new wake signal for each run, passed by ActivatorUtilities as the extra constructor
        // argument, so this run's pulses reach only this worker.
        var wake = new ZatcaWakeSignal();
        var worker = ActivatorUtilities.CreateInstance<ZatcaWorker>(services, wake);
        await worker.StartAsync(default);
        try
        {
            // The condition is checked before each pulse; 150 tries of 200 ms make up the 30 s
            // limit.
            for (var tries = 0; !await done(); tries++)
            {
                Assert.True(tries < 150, "ZatcaWorker did not get there in 30 s");
                wake.Pulse();
                await Task.Delay(200);
            }
        }
        finally
        {
            // Stopped in finally, so a failed assertion does not leave the worker running.
            await worker.StopAsync(default);
        }
    }
}
