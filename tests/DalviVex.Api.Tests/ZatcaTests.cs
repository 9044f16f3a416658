/*
 * Shared setup for the ZATCA tests, plus a test that walks onboarding from the CSR to the
 * production CSID. CreateDatabaseAsync migrates a new database and runs the navigation bootstrap
 * to completion. Services registers the ZATCA services against that database, with the SIMULATION
 * environment at the portal fixture's URL. SetUpAsync saves the seller's company settings and its
 * EGS unit. Together these are the starting point every test in the class shares.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DalviVex.Api.Contracts;
using DalviVex.Api.Data;
using DalviVex.Api.Zatca;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace DalviVex.Api.Tests;

// stubs/zatca_portal.py (ZATCA's portal), started for the class.
public sealed class ZatcaPortalStub() : StubServer("zatca_portal.py");

// ZATCA phase 2 against the portal stand-in. The admin routes call these services only after the support token and the
// platform's ZATCA access grant (which the platform stand-in never gives), so the tests begin behind those checks.
public sealed partial class ZatcaTests(ZatcaPortalStub portal) : IClassFixture<ZatcaPortalStub>
{
    /// <summary>
    /// The acting user on every request in the class.
    /// </summary>
    private const long User = 1;
    /// <summary>
    /// The seller VAT number, used in both the company settings and the ZATCA setup so the two
    /// agree.
    /// </summary>
    private const string SellerVat = "300000000000003";

    [Fact]
    public async Task Onboarding_goes_from_the_CSR_through_the_compliance_invoices_to_the_production_CSID()
    {
        await using var database = await CreateDatabaseAsync();
        await using var services = Services(database.ConnectionString, portal.Url);
        using var scope = services.CreateScope();
        var onboarding = scope.ServiceProvider.GetRequiredService<ZatcaOnboardingService>();
        var compliance = scope.ServiceProvider.GetRequiredService<ZatcaComplianceTestService>();
        await SetUpAsync(scope.ServiceProvider);

        var csr = await onboarding.GenerateCsrAsync(User, default);
        // UnsafeLoadCertificateExtensions makes the loader fill CertificateExtensions, which it
        // otherwise leaves empty; the assertions below inspect them.
        var request = CertificateRequest.LoadSigningRequestPem(csr.CsrPem, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
        // The subject combines the EGS name, organisation, branch and country that SetUpAsync
        // saved.
        Assert.Equal("CN=PRITEZO-EGS-1, O=شركة بريتيزو التجريبية, OU=الفرع الرئيسي, C=SA", request.SubjectName.Name);
        Assert.Equal("1.3.132.0.10", request.PublicKey.GetECDsaPublicKey()!.ExportParameters(false).Curve.Oid.Value);
        Assert.Equal(["1.3.6.1.4.1.311.20.2", "2.5.29.17"], request.CertificateExtensions.Select(x => x.Oid!.Value));

        // The portal refuses this code with HTTP 400, and the service raises the refusal with a
        // code prefix on the message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => onboarding.RequestComplianceCsidAsync(new ZatcaComplianceCsidRequest(User, "12ab"), default));
        Assert.StartsWith("ZATCA_COMPLIANCE_CSID_REJECTED_400:", refused.Message);
        var complianceCsid = await onboarding.RequestComplianceCsidAsync(new ZatcaComplianceCsidRequest(User, "123345"), default);
        Assert.Equal("COMPLIANCE_ISSUED", complianceCsid.State);
        // A production CSID requested before the compliance invoices are submitted is refused, and
        // the portal names the missing steps.
        var early = await Assert.ThrowsAsync<InvalidOperationException>(() => onboarding.RequestProductionCsidAsync(new ZatcaProductionCsidRequest(User), default));
        Assert.StartsWith("ZATCA_PRODUCTION_CSID_REJECTED_400:", early.Message);
        Assert.Contains("Missing-ComplianceSteps", early.Message);

        var tests = await compliance.GetAsync(User, default);
        // Four compliance tests, in this order, all starting as NOT_GENERATED.
        Assert.Equal(["STANDARD_INVOICE", "STANDARD_CREDIT_NOTE", "SIMPLIFIED_INVOICE", "SIMPLIFIED_CREDIT_NOTE"], tests.Select(x => x.TestCode));
        Assert.All(tests, x => Assert.Equal("NOT_GENERATED", x.Status));
        foreach (var test in tests)
        {
            var generated = await compliance.GenerateAsync(new ZatcaComplianceRunRequest(User, test.TestCode), default);
            Assert.Equal(("GENERATED", true), (generated.Status, generated.CanSubmit));
            var run = await compliance.SignAndSubmitAsync(new ZatcaComplianceSubmitRequest(User, test.TestCode), default);
            Assert.Equal("PASSED", run.Status);
            // STANDARD tests are expected to be cleared; the simplified ones, reported; checked in
            // the JSON text of the response.
            Assert.Contains(test.Profile == "STANDARD" ? "\"clearanceStatus\": \"CLEARED\"" : "\"reportingStatus\": \"REPORTED\"", run.ResponseSummary);
        }

        var production = await onboarding.RequestProductionCsidAsync(new ZatcaProductionCsidRequest(User), default);
        Assert.Equal("PRODUCTION_ISSUED", production.State);
        // The production CSID comes from a new request, not the compliance one.
        Assert.NotEqual(complianceCsid.RequestId, production.RequestId);
        Assert.True(production.ValidTo > DateTimeOffset.UtcNow.AddDays(300));
        var setup = await scope.ServiceProvider.GetRequiredService<ZatcaAdministrationService>().GetAsync(User, default);
        // Production stage leaves the setup locked.
        Assert.Equal(("PRODUCTION", true, true), (setup.Stage, setup.CsrReady, setup.Locked));
    }

    // A fresh database from the base schema, migrated, with what ZatcaNavigationBootstrap adds on start.
    private static async Task<TestDatabase> CreateDatabaseAsync()
    {
        var database = await TestDatabase.CreateAsync();
        var settings = await database.MigrateAsync();
        var bootstrap = new ZatcaNavigationBootstrap(settings, NullLogger<ZatcaNavigationBootstrap>.Instance);
        // The bootstrap runs as a background service; awaiting ExecuteTask waits for its work to
        // finish before the database is handed to a test.
        await bootstrap.StartAsync(default);
        await bootstrap.ExecuteTask!;
        return database;
    }

    // The ZATCA services as the start registers them, with the SIMULATION environment at the portal stand-in.
    private static ServiceProvider Services(string connectionString, string portalUrl)
    {
        // WorkerEnabled is on and PollSeconds is 5, so the worker would poll on its own; the tests
        // still pulse it to avoid that wait.
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["PostgreSQL:ConnectionString"] = connectionString,
            ["Zatca:WorkerEnabled"] = "true",
            ["Zatca:BatchSize"] = "20",
            ["Zatca:PollSeconds"] = "5",
            ["Zatca:Environments:SIMULATION"] = portalUrl + "/e-invoicing/simulation"
        }).Build();
        var services = new ServiceCollection().AddSingleton<IConfiguration>(settings).AddLogging();
        services.Configure<ZatcaOptions>(settings.GetSection("Zatca"));
        services.AddSingleton<ZatcaRepository>();
        services.AddSingleton<ZatcaDocumentBuilder>();
        services.AddScoped<ZatcaAdministrationService>();
        services.AddSingleton<ZatcaSupportAccessService>();
        services.AddScoped<ZatcaOnboardingService>();
        services.AddScoped<ZatcaComplianceTestService>();
        services.AddScoped<ZatcaConnectionLifecycleService>();
        services.AddScoped<ZatcaProductionSubmissionService>();
        services.AddSingleton<ZatcaDatabaseVault>();
        services.AddHttpClient("ZATCA", client => client.Timeout = TimeSpan.FromSeconds(20));
        services.AddSingleton<AccountSessionStore>();
        services.AddScoped<IOracleSalesGateway, OracleSalesGateway>();
        // BuildServiceProvider without scope validation, so the worker tests can resolve the
        // scoped gateway directly from the root provider.
        return services.BuildServiceProvider();
    }

    // The shop's company settings (the seller of its invoices) and its EGS unit in SIMULATION.
    private static async Task SetUpAsync(IServiceProvider services)
    {
        // These company names and the SellerVat must match the setup below, since the CSR subject
        // and the invoices' seller come from them.
        await services.GetRequiredService<IOracleSalesGateway>().SaveCompanySettingsAsync(new CompanySettingsSaveRequest(User,
            "شركة بريتيزو التجريبية", "Pritezo Test Co", "بريتيزو", "الفرع الرئيسي", 1, "", SellerVat, "1010010000", "", "1234",
            "الرياض", "العليا", "طريق الملك فهد", "1234", "12211", "", SellerVat), default);
        await services.GetRequiredService<ZatcaAdministrationService>().SaveAsync(new ZatcaSetupSaveRequest(User, "SIMULATION", "PRITEZO-EGS-1",
            SellerVat, "الفرع الرئيسي", "شركة بريتيزو التجريبية", "SA", "1100", "RRRD2929", "Retail", ""), default);
    }
}
