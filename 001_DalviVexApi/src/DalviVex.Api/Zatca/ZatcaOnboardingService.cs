/*
 * Three steps that must run in order for one EGS unit. GenerateCsrAsync makes a key and a CSR and
 * records an inactive COMPLIANCE row. RequestComplianceCsidAsync sends that row's CSR with the OTP
 * and activates the row. RequestProductionCsidAsync authenticates with the active compliance CSID
 * and adds a PRODUCTION row that shares its private key. Each step reads the unit from
 * ZatcaAdministrationService.GetAsync, talks to the portal through ZatcaPortal and stores secrets
 * in the vault before the row that points to them; a non-200 answer throws with the status and
 * body.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Npgsql;
using NpgsqlTypes;

namespace DalviVex.Api.Zatca;

// Onboards the shop's EGS unit (the one ZatcaAdministrationService sets up) with ZATCA's portal: a CSR from a new
// secp256k1 key with ZATCA's subject and extensions, the compliance CSID for it with the OTP the Fatoora portal shows,
// and, once the compliance invoices passed (ZatcaComplianceTestService), the production CSID. The key and the secrets
// go to ZatcaDatabaseVault; the CSR and the certificates (binarySecurityToken) to zatca_certificates.
public sealed class ZatcaOnboardingService(IConfiguration configuration, IOptions<ZatcaOptions> options, IHttpClientFactory http,
    ZatcaDatabaseVault vault, ZatcaAdministrationService administration)
{
    /// <summary>
    /// Read once, at construction, so a missing setting makes creating the service fail rather than
    /// a later call.
    /// </summary>
    private readonly string _connectionString = configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("PostgreSQL connection string is not configured.");

    public async Task<ZatcaCsrResult> GenerateCsrAsync(long userNo, CancellationToken ct)
    {
        var setup = await administration.GetAsync(userNo, ct);
        // Only the first nine setup checks gate the CSR, and any checks after them may still fail;
        // if there are fewer than nine, every one present must pass.
        if (!setup.Checks.Take(9).All(x => x.Passed)) throw new InvalidOperationException("ZATCA_SETUP_INCOMPLETE");
        // A new key on every call; no earlier key is ever reused.
        using var key = ECDsa.Create(ECCurve.CreateFromFriendlyName("secP256k1"));
        // The builders encode their names last-added first: the subject is C, OU, O, CN and the subject alternative
        // name SN (EGS serial), UID (VAT number), title (invoice types), registeredAddress, businessCategory.
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(setup.CommonName); subject.AddOrganizationName(setup.OrganizationName);
        subject.AddOrganizationalUnitName(setup.OrganizationUnitName); subject.AddCountryOrRegion(setup.CountryCode);
        var device = new X500DistinguishedNameBuilder();
        device.Add("2.5.4.15", setup.IndustryBusinessCategory); device.Add("2.5.4.26", setup.LocationAddress); device.Add("2.5.4.12", setup.InvoiceTypeFlags);
        device.Add("0.9.2342.19200300.100.1.1", setup.OrganizationIdentifier); device.Add("2.5.4.4", setup.SerialNumber);
        // The subject alternative name value is GeneralNames, a SEQUENCE holding one
        // directoryName. The [4] tag is constructed (explicit) because a Name is a CHOICE and
        // can't take an implicit tag, and it wraps the DER of the device name built above.
        var alternativeName = new AsnWriter(AsnEncodingRules.DER);
        using (alternativeName.PushSequence())
        using (alternativeName.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 4, true)))
            alternativeName.WriteEncodedValue(device.Build().RawData);
        // Value of the certificate template name extension, a bare PrintableString. Any
        // environment other than PRODUCTION or SANDBOX, such as SIMULATION, gets the PREZATCA
        // name.
        var template = new AsnWriter(AsnEncodingRules.DER);
        template.WriteCharacterString(UniversalTagNumber.PrintableString, setup.Environment switch
        {
            "PRODUCTION" => "ZATCA-Code-Signing",
            "SANDBOX" => "TSTZATCA-Code-Signing",
            _ => "PREZATCA-Code-Signing"
        });
        var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256);
        // Both extensions are added as non-critical.
        request.CertificateExtensions.Add(new X509Extension("1.3.6.1.4.1.311.20.2", template.Encode(), false));
        request.CertificateExtensions.Add(new X509Extension("2.5.29.17", alternativeName.Encode(), false));
        var csr = request.CreateSigningRequestPem();
        var publicKey = key.ExportSubjectPublicKeyInfoPem();
        // The vault entry's Id goes into private_key_secret_id, so the key has to be stored before
        // the row is written.
        var storedKey = await vault.StoreAsync(setup.Id, "PRIVATE_KEY", key.ExportPkcs8PrivateKey(), ct);
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        await using var c = cn.CreateCommand();
        // The unit's key is replaced, so CSIDs issued for the previous one are no longer usable.
        c.CommandText = """
UPDATE pritezo.zatca_certificates SET is_active=false WHERE egs_unit_id=@egs AND certificate_kind IN ('COMPLIANCE','PRODUCTION');
INSERT INTO pritezo.zatca_certificates(egs_unit_id,certificate_kind,state,csr_pem,public_key_pem,private_key_secret_id,is_active)
VALUES(@egs,'COMPLIANCE','CSR_CREATED',@csr,@public,@key,false) RETURNING id
""";
        c.Parameters.AddWithValue("egs", NpgsqlDbType.Bigint, setup.Id); c.Parameters.AddWithValue("csr", NpgsqlDbType.Text, csr);
        c.Parameters.AddWithValue("public", NpgsqlDbType.Text, publicKey); c.Parameters.AddWithValue("key", NpgsqlDbType.Bigint, storedKey.Id);
        // The new row stays inactive until RequestComplianceCsidAsync stores a certificate for it.
        var id = Convert.ToInt64(await c.ExecuteScalarAsync(ct));
        // The fingerprint is the SHA-256 of the public key's DER SubjectPublicKeyInfo, written as
        // lowercase hex: 32 bytes give 64 characters.
        return new ZatcaCsrResult(id, "CSR_CREATED", csr, publicKey, Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo())).ToLowerInvariant());
    }

    /// <summary>
    /// Turns the newest CSR into a compliance CSID, using the OTP the caller supplies.
    /// </summary>
    public async Task<ZatcaComplianceCsidResult> RequestComplianceCsidAsync(ZatcaComplianceCsidRequest request, CancellationToken ct)
    {
        var setup = await administration.GetAsync(request.UserNo, ct);
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        long id; string csr;
        await using (var q = cn.CreateCommand())
        {
            // Picks the newest COMPLIANCE row that has a CSR, which is the one the latest
            // GenerateCsrAsync inserted; if there is none, ZATCA_CSR_REQUIRED.
            q.CommandText = "SELECT id,csr_pem FROM pritezo.zatca_certificates WHERE egs_unit_id=@egs AND certificate_kind='COMPLIANCE' AND csr_pem IS NOT NULL ORDER BY id DESC LIMIT 1";
            q.Parameters.AddWithValue("egs", NpgsqlDbType.Bigint, setup.Id);
            await using var r = await q.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
            if (!await r.ReadAsync(ct)) throw new InvalidOperationException("ZATCA_CSR_REQUIRED");
            id = r.GetInt64(0); csr = r.GetString(1);
        }
        // No CSID exists yet, so there is no Basic authentication and the OTP header authorises
        // the call. The CSR is sent as base64 of its PEM text, header lines included.
        var (status, body) = await ZatcaPortal.PostAsync(http, options.Value, setup.Environment, "compliance",
            new { csr = Convert.ToBase64String(Encoding.UTF8.GetBytes(csr)) }, null, new Dictionary<string, string> { ["OTP"] = request.Otp }, ct);
        if (status != 200) throw new InvalidOperationException($"ZATCA_COMPLIANCE_CSID_REJECTED_{status}: {body}");
        var (requestId, token, secret) = Issued(body);
        // The expiry comes from the issued certificate itself, converted to UTC;
        // ReadCredentialAsync skips the row once valid_to has passed.
        var validTo = new DateTimeOffset(ZatcaPortal.Certificate(token).NotAfter.ToUniversalTime());
        // Stored under COMPLIANCE_SECRET because ZatcaPortal.ReadCredentialAsync looks up kind +
        // "_SECRET", so the two names must stay in step.
        var storedSecret = await vault.StoreUtf8Async(setup.Id, "COMPLIANCE_SECRET", secret, ct);
        await using var c = cn.CreateCommand();
        // Fills in the CSR row in place and only now marks it active, which ReadCredentialAsync
        // requires.
        c.CommandText = "UPDATE pritezo.zatca_certificates SET state='COMPLIANCE_ISSUED',certificate_pem=@token,request_id=@request,csid_secret_id=@secret,valid_to=@to,is_active=true WHERE id=@id";
        c.Parameters.AddWithValue("token", NpgsqlDbType.Text, token); c.Parameters.AddWithValue("request", NpgsqlDbType.Text, requestId);
        c.Parameters.AddWithValue("secret", NpgsqlDbType.Bigint, storedSecret.Id); c.Parameters.AddWithValue("to", NpgsqlDbType.TimestampTz, validTo);
        c.Parameters.AddWithValue("id", NpgsqlDbType.Bigint, id);
        await c.ExecuteNonQueryAsync(ct);
        return new ZatcaComplianceCsidResult(id, "COMPLIANCE_ISSUED", requestId, validTo);
    }

    /// <summary>
    /// Needs an active, unrevoked, unexpired COMPLIANCE certificate; otherwise ReadCredentialAsync
    /// throws ZATCA_COMPLIANCE_CSID_REQUIRED before anything is sent.
    /// </summary>
    public async Task<ZatcaProductionCsidResult> RequestProductionCsidAsync(ZatcaProductionCsidRequest request, CancellationToken ct)
    {
        var setup = await administration.GetAsync(request.UserNo, ct);
        var compliance = await ZatcaPortal.ReadCredentialAsync(_connectionString, vault, setup.Id, "COMPLIANCE", ct);
        // Authenticates with the compliance token and secret, and the body names the compliance
        // request by its requestID; no extra headers are added.
        var (status, body) = await ZatcaPortal.PostAsync(http, options.Value, setup.Environment, "production/csids",
            new { compliance_request_id = compliance.RequestId }, compliance, new Dictionary<string, string>(), ct);
        if (status != 200) throw new InvalidOperationException($"ZATCA_PRODUCTION_CSID_REJECTED_{status}: {body}");
        var (requestId, token, secret) = Issued(body);
        var validTo = new DateTimeOffset(ZatcaPortal.Certificate(token).NotAfter.ToUniversalTime());
        var storedSecret = await vault.StoreUtf8Async(setup.Id, "PRODUCTION_SECRET", secret, ct);
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        await using var c = cn.CreateCommand();
        // Earlier PRODUCTION rows are deactivated and the compliance row is left as it is. The new
        // row copies private_key_secret_id from the compliance row, so the production certificate
        // is used with the same key the CSR was made from.
        c.CommandText = """
UPDATE pritezo.zatca_certificates SET is_active=false WHERE egs_unit_id=@egs AND certificate_kind='PRODUCTION';
INSERT INTO pritezo.zatca_certificates(egs_unit_id,certificate_kind,state,certificate_pem,request_id,private_key_secret_id,csid_secret_id,is_active,valid_to)
SELECT egs_unit_id,'PRODUCTION','PRODUCTION_ISSUED',@token,@request,private_key_secret_id,@secret,true,@to FROM pritezo.zatca_certificates WHERE id=@compliance
RETURNING id
""";
        c.Parameters.AddWithValue("egs", NpgsqlDbType.Bigint, setup.Id); c.Parameters.AddWithValue("token", NpgsqlDbType.Text, token);
        c.Parameters.AddWithValue("request", NpgsqlDbType.Text, requestId); c.Parameters.AddWithValue("secret", NpgsqlDbType.Bigint, storedSecret.Id);
        c.Parameters.AddWithValue("to", NpgsqlDbType.TimestampTz, validTo); c.Parameters.AddWithValue("compliance", NpgsqlDbType.Bigint, compliance.CertificateId);
        var id = Convert.ToInt64(await c.ExecuteScalarAsync(ct));
        return new ZatcaProductionCsidResult(id, "PRODUCTION_ISSUED", requestId, validTo);
    }

    // The portal's answer to a CSID request: {requestID, dispositionMessage, binarySecurityToken, secret}.
    private static (string RequestId, string Token, string Secret) Issued(string body)
    {
        // requestID is read with ToString so that a number is accepted as well as a string: 1234
        // gives "1234", where GetString would throw. A missing property throws.
        var answer = JsonDocument.Parse(body).RootElement;
        return (answer.GetProperty("requestID").ToString(), answer.GetProperty("binarySecurityToken").GetString()!, answer.GetProperty("secret").GetString()!);
    }
}
