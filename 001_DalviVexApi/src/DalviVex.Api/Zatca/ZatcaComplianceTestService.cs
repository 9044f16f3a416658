/*
 * Drives the compliance samples of the caller's EGS unit through three stages, kept in one row per
 * unit and test code. GenerateAsync builds an unsigned sample and upserts it as GENERATED.
 * SignAndSubmitAsync reads that row, signs it with the compliance credential, posts it and records
 * PASSED or FAILED. GetAsync lists the tests the unit's invoice-type flags enable, merged with any
 * stored rows. The unit comes from ZatcaAdministrationService.GetAsync by user number, a submit
 * needs an earlier generate for the same code, and both write methods answer by re-reading through
 * GetAsync.
 */
using System.Text;
using Microsoft.Extensions.Options;
using Npgsql;
using NpgsqlTypes;

namespace DalviVex.Api.Zatca;

// The compliance check ZATCA asks of an EGS unit before its production CSID: one sample of each document the unit
// issues (standard and/or simplified, by the first two invoice-type flags; an invoice and a credit note each), built by
// ZatcaDocumentBuilder, signed with the compliance CSID and sent to compliance/invoices. Each run is kept in
// zatca_compliance_tests with ZATCA's answer.
public sealed class ZatcaComplianceTestService(IConfiguration configuration, IOptions<ZatcaOptions> options, IHttpClientFactory http,
    ZatcaDatabaseVault vault, ZatcaAdministrationService administration, ZatcaDocumentBuilder builder)
{
    /// <summary>
    /// The four possible tests, in the order GetAsync returns them. Profile picks the invoice-type
    /// flag that enables a test, and TypeOp goes into the snapshot: 1 for the invoices, 3 for the
    /// credit notes.
    /// </summary>
    private static readonly (string Code, string Name, string Profile, string DocumentType, int TypeOp)[] Tests =
    [
        ("STANDARD_INVOICE", "فاتورة ضريبية", "STANDARD", "INVOICE", 1),
        ("STANDARD_CREDIT_NOTE", "إشعار دائن لفاتورة ضريبية", "STANDARD", "CREDIT_NOTE", 3),
        ("SIMPLIFIED_INVOICE", "فاتورة ضريبية مبسطة", "SIMPLIFIED", "INVOICE", 1),
        ("SIMPLIFIED_CREDIT_NOTE", "إشعار دائن لفاتورة مبسطة", "SIMPLIFIED", "CREDIT_NOTE", 3)
    ];
    /// <summary>
    /// A missing connection string throws when the service is constructed, not on first use.
    /// </summary>
    private readonly string _connectionString = configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("PostgreSQL connection string is not configured.");

    /// <summary>
    /// Returns one item per test enabled for the unit, in Tests order. A test with no stored row
    /// gets a NOT_GENERATED placeholder with id 0, null run data and the certificate flag false.
    /// </summary>
    public async Task<IReadOnlyList<ZatcaComplianceTestItem>> GetAsync(long userNo, CancellationToken ct)
    {
        var setup = await administration.GetAsync(userNo, ct);
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        await using var c = cn.CreateCommand();
        // The last column tells whether the unit holds a usable compliance certificate right now:
        // active, not revoked and not yet expired.
        c.CommandText = """
SELECT t.id,t.test_code,t.status,t.invoice_uuid,t.icv,t.last_run_at,t.response_summary,
       EXISTS(SELECT 1 FROM pritezo.zatca_certificates z WHERE z.egs_unit_id=t.egs_unit_id AND z.certificate_kind='COMPLIANCE'
                 AND z.is_active AND z.revoked_at IS NULL AND z.valid_to>now())
  FROM pritezo.zatca_compliance_tests t WHERE t.egs_unit_id=@egs
""";
        c.Parameters.AddWithValue("egs", NpgsqlDbType.Bigint, setup.Id);
        var runs = new Dictionary<string, ZatcaComplianceTestItem>();
        await using (var r = await c.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
            {
                // Maps the stored code back to its Tests entry for name, profile and document
                // type; a stored code not among the four makes Single throw.
                var test = Tests.Single(x => x.Code == r.GetString(1));
                runs[test.Code] = new ZatcaComplianceTestItem(r.GetInt64(0), test.Code, test.Name, test.Profile, test.DocumentType, r.GetString(2),
                    r.GetGuid(3), r.GetInt64(4), r.GetFieldValue<DateTimeOffset>(5), r.IsDBNull(6) ? null : r.GetString(6), r.GetBoolean(7));
            }
        // Flag position 0 enables the standard tests and position 1 the simplified ones. With
        // flags "10" only the two standard tests are listed; with "11" all four are.
        return Tests.Where(x => setup.InvoiceTypeFlags[x.Profile == "STANDARD" ? 0 : 1] == '1')
            .Select(x => runs.GetValueOrDefault(x.Code) ?? new ZatcaComplianceTestItem(0, x.Code, x.Name, x.Profile, x.DocumentType, "NOT_GENERATED", null, null, null, null, false))
            .ToList();
    }

    // Builds the sample of the test: the unit's organisation sells one item at 100 SAR plus 15% VAT (to a VAT-registered
    // buyer for the standard profile).
    public async Task<ZatcaComplianceTestItem> GenerateAsync(ZatcaComplianceRunRequest request, CancellationToken ct)
    {
        var setup = await administration.GetAsync(request.UserNo, ct);
        // Single throws when the requested code is not one of the four tests.
        var test = Tests.Single(x => x.Code == request.TestCode);
        var standard = test.Profile == "STANDARD";
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        await using var c = cn.CreateCommand();
        // The next ICV counts across all tests of the unit, not per test. With stored ICVs 1 and 2
        // the new sample gets 3; with no rows, COALESCE yields 0 + 1 = 1. Regenerating a test
        // always moves it to a higher ICV than its old one.
        c.CommandText = "SELECT COALESCE(MAX(icv),0)+1 FROM pritezo.zatca_compliance_tests WHERE egs_unit_id=@egs";
        c.Parameters.AddWithValue("egs", NpgsqlDbType.Bigint, setup.Id);
        var icv = Convert.ToInt64(await c.ExecuteScalarAsync(ct));
        var uuid = Guid.NewGuid();
        // Drops the sub-second part, so the issue time is in whole seconds; for example
        // 10:15:30.742 becomes 10:15:30.
        var issued = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // Standard samples carry a fixed buyer with a VAT number and a full address; simplified
        // ones carry a cash buyer with no VAT number or address. The single line is net 100, VAT
        // 15 at 15%, total 115.
        var document = builder.Build(new ZatcaInvoiceSnapshot(icv, $"COMPLIANCE-{icv}", uuid, test.TypeOp, issued,
            setup.OrganizationName, setup.OrganizationIdentifier, null, setup.LocationAddress, null, null, null, null,
            standard ? "عميل اختبار المطابقة" : "عميل نقدي", standard ? "399999999900003" : null,
            standard ? "طريق الملك فهد" : null, standard ? "الرياض" : null, standard ? "العليا" : null, standard ? "12211" : null, standard ? "1234" : null,
            0m, 100m, 15m, 115m, null,
            [new ZatcaInvoiceLine(1, 1, "صنف اختبار المطابقة", 1m, 100m, 0m, 15m, 15m, 100m, 115m, "S", "", "")]));
        // The command is reused, so the select's parameter must be cleared before the insert's
        // parameters are added.
        c.Parameters.Clear();
        // Upserts on (egs_unit_id, test_code). A rerun replaces the UUID, ICV, XML and QR, sets
        // the status back to GENERATED and clears the previous ZATCA answer.
        c.CommandText = """
INSERT INTO pritezo.zatca_compliance_tests(egs_unit_id,test_code,status,invoice_uuid,icv,invoice_xml,invoice_qr,response_summary,last_run_at)
VALUES(@egs,@code,'GENERATED',@uuid,@icv,@xml,@qr,NULL,now())
ON CONFLICT(egs_unit_id,test_code) DO UPDATE SET status='GENERATED',invoice_uuid=excluded.invoice_uuid,icv=excluded.icv,
  invoice_xml=excluded.invoice_xml,invoice_qr=excluded.invoice_qr,response_summary=NULL,last_run_at=now()
""";
        c.Parameters.AddWithValue("egs", NpgsqlDbType.Bigint, setup.Id); c.Parameters.AddWithValue("code", NpgsqlDbType.Text, test.Code);
        c.Parameters.AddWithValue("uuid", NpgsqlDbType.Uuid, uuid); c.Parameters.AddWithValue("icv", NpgsqlDbType.Bigint, icv);
        c.Parameters.AddWithValue("xml", NpgsqlDbType.Text, document.Xml); c.Parameters.AddWithValue("qr", NpgsqlDbType.Text, document.QrBase64);
        await c.ExecuteNonQueryAsync(ct);
        // Re-reads through GetAsync so the result carries the certificate flag. The code must
        // still be enabled by the unit's flags for Single to find it.
        return (await GetAsync(request.UserNo, ct)).Single(x => x.TestCode == test.Code);
    }

    // Signs the generated sample with the compliance CSID, sends it to compliance/invoices and keeps ZATCA's answer:
    // PASSED when ZATCA accepted it (with or without warnings), FAILED otherwise.
    public async Task<ZatcaComplianceTestItem> SignAndSubmitAsync(ZatcaComplianceSubmitRequest request, CancellationToken ct)
    {
        var setup = await administration.GetAsync(request.UserNo, ct);
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        long id; Guid uuid; ZatcaGeneratedDocument document;
        await using (var q = cn.CreateCommand())
        {
            q.CommandText = "SELECT id,invoice_uuid,invoice_xml,invoice_qr FROM pritezo.zatca_compliance_tests WHERE egs_unit_id=@egs AND test_code=@code";
            q.Parameters.AddWithValue("egs", NpgsqlDbType.Bigint, setup.Id); q.Parameters.AddWithValue("code", NpgsqlDbType.Text, request.TestCode);
            await using var r = await q.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
            // Without a generated row for this unit and code there is nothing to sign, so the call
            // stops here.
            if (!await r.ReadAsync(ct)) throw new InvalidOperationException("ZATCA_COMPLIANCE_TEST_NOT_GENERATED");
            // The hash is left empty because Sign computes it itself; only the stored XML and the
            // builder's QR are needed.
            id = r.GetInt64(0); uuid = r.GetGuid(1); document = new ZatcaGeneratedDocument(r.GetString(2), "", r.GetString(3));
        }
        // Needs an active, unexpired compliance CSID; otherwise ReadCredentialAsync throws
        // ZATCA_COMPLIANCE_CSID_REQUIRED.
        var credential = await ZatcaPortal.ReadCredentialAsync(_connectionString, vault, setup.Id, "COMPLIANCE", ct);
        // The signed XML is only sent, not stored. The row keeps the unsigned sample, so each
        // submit signs it again with a new signing time.
        var signed = ZatcaProductionSubmissionService.Sign(document, credential);
        // The body has the same shape as in production submission, but no Clearance-Status header
        // is sent. ZATCA's body is kept verbatim whatever the status.
        var (status, body) = await ZatcaPortal.PostAsync(http, options.Value, setup.Environment, "compliance/invoices",
            new { invoiceHash = signed.HashBase64, uuid, invoice = Convert.ToBase64String(Encoding.UTF8.GetBytes(signed.Xml)) }, credential, new Dictionary<string, string>(), ct);
        await using var c = cn.CreateCommand();
        c.CommandText = "UPDATE pritezo.zatca_compliance_tests SET status=@status,response_summary=@body,last_run_at=now() WHERE id=@id";
        // Only 200 and 202 count as passed; for example, a 400 is stored as FAILED, with its body
        // as the summary.
        c.Parameters.AddWithValue("status", NpgsqlDbType.Text, status is 200 or 202 ? "PASSED" : "FAILED");
        c.Parameters.AddWithValue("body", NpgsqlDbType.Text, body); c.Parameters.AddWithValue("id", NpgsqlDbType.Bigint, id);
        await c.ExecuteNonQueryAsync(ct);
        return (await GetAsync(request.UserNo, ct)).Single(x => x.TestCode == request.TestCode);
    }
}
