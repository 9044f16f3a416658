using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;

namespace DalviVex.Api.Zatca;

// An active CSID of an EGS unit (certificate_kind COMPLIANCE or PRODUCTION) with its secret and the unit's private key.
internal sealed record ZatcaCredential(long CertificateId, string BinarySecurityToken, string? RequestId, string Secret, ECDsa PrivateKey);

// ZATCA's Fatoora API as the onboarding, compliance-test and submission services call it: JSON POSTs under the base URL
// of the unit's environment (ZatcaOptions.Environments) with Accept-Version V2 and, once a CSID is issued, Basic
// authentication with its binarySecurityToken and secret. The token is the base64 text of the certificate's base64 DER.
internal static class ZatcaPortal
{
    public static async Task<(int Status, string Body)> PostAsync(IHttpClientFactory http, ZatcaOptions options, string environment, string path,
        object body, ZatcaCredential? credential, IReadOnlyDictionary<string, string> headers, CancellationToken ct)
    {
        if (!options.Environments.TryGetValue(environment, out var baseUrl)) throw new InvalidOperationException($"ZATCA_ENVIRONMENT_URL_MISSING:{environment}");
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/" + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        request.Headers.Add("Accept-Version", "V2");
        request.Headers.AcceptLanguage.ParseAdd("en");
        if (credential is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{credential.BinarySecurityToken}:{credential.Secret}")));
        foreach (var (name, value) in headers) request.Headers.Add(name, value);
        using var response = await http.CreateClient("ZATCA").SendAsync(request, ct);
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync(ct));
    }

    public static X509Certificate2 Certificate(string binarySecurityToken) =>
        X509CertificateLoader.LoadCertificate(Convert.FromBase64String(Encoding.ASCII.GetString(Convert.FromBase64String(binarySecurityToken))));

    public static async Task<ZatcaCredential> ReadCredentialAsync(string connectionString, ZatcaDatabaseVault vault, long egsUnitId, string kind, CancellationToken ct)
    {
        long id; string token; string? requestId;
        await using (var cn = new NpgsqlConnection(connectionString))
        {
            await cn.OpenAsync(ct);
            await using var c = cn.CreateCommand();
            c.CommandText = """
SELECT id,certificate_pem,request_id FROM pritezo.zatca_certificates
 WHERE egs_unit_id=@egs AND certificate_kind=@kind AND is_active AND revoked_at IS NULL AND valid_to>now() AND certificate_pem IS NOT NULL
 ORDER BY id DESC LIMIT 1
""";
            c.Parameters.AddWithValue("egs", NpgsqlDbType.Bigint, egsUnitId);
            c.Parameters.AddWithValue("kind", NpgsqlDbType.Text, kind);
            await using var r = await c.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
            if (!await r.ReadAsync(ct)) throw new InvalidOperationException($"ZATCA_{kind}_CSID_REQUIRED");
            id = r.GetInt64(0); token = r.GetString(1); requestId = r.IsDBNull(2) ? null : r.GetString(2);
        }
        var secret = Encoding.UTF8.GetString(await vault.ReadAsync(egsUnitId, kind + "_SECRET", ct));
        var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(await vault.ReadAsync(egsUnitId, "PRIVATE_KEY", ct), out _);
        return new ZatcaCredential(id, token, requestId, secret, key);
    }
}
