/*
 * Turns a generated invoice into a ZATCA-signed one and delivers it. SignAsync and
 * SubmitSignedAsync each resolve the sale's EGS unit and load its production credential afresh, so
 * nothing is kept between calls. Sign is the static core, which the compliance tests reuse with
 * their own credential. It hashes the unsigned invoice, signs the hash, inserts the UBL extension
 * holding the XAdES signature as the root's first child, extends the QR with signature data, and
 * appends the QR reference and cac:Signature. SubmitSignedAsync then posts the signed XML to the
 * reporting or clearance endpoint and turns ZATCA's JSON into a result.
 */
using System.Formats.Asn1;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Options;
using Npgsql;
using NpgsqlTypes;

namespace DalviVex.Api.Zatca;

// What ZATCA answered to a reported or cleared invoice (ZatcaRepository.CompleteLiveAsync records it).
public sealed record ZatcaLiveSubmissionResult(ZatcaGeneratedDocument Document, string ResultStatus, int? HttpStatus, string? ResponseBody, string? ClearedXml);

// Signs a queued sale's document with its EGS unit's production CSID and sends it to ZATCA: simplified invoices are
// reported (invoices/reporting/single), standard ones cleared (invoices/clearance/single). A refusal throws
// ZATCA_REPORTING_REJECTED_<http>: / ZATCA_CLEARANCE_REJECTED_<http>: with ZATCA's answer, which
// ZatcaRepository.FailAsync classifies (408, 429 and 5xx are retried).
public sealed class ZatcaProductionSubmissionService(IConfiguration configuration, IOptions<ZatcaOptions> options, IHttpClientFactory http, ZatcaDatabaseVault vault)
{
    /// <summary>
    /// Namespaces of the UBL extension and signature elements; the prefixes they use in the output
    /// are declared on UBLDocumentSignatures.
    /// </summary>
    private static readonly XNamespace Ext = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private static readonly XNamespace Sig = "urn:oasis:names:specification:ubl:schema:xsd:CommonSignatureComponents-2";
    private static readonly XNamespace Sac = "urn:oasis:names:specification:ubl:schema:xsd:SignatureAggregateComponents-2";
    private static readonly XNamespace Sbc = "urn:oasis:names:specification:ubl:schema:xsd:SignatureBasicComponents-2";
    private static readonly XNamespace Ds = "http://www.w3.org/2000/09/xmldsig#";
    private static readonly XNamespace Xades = "http://uri.etsi.org/01903/v1.3.2#";
    /// <summary>
    /// Algorithm URI written into every DigestMethod, matching the SHA-256 used for each digest
    /// here.
    /// </summary>
    private const string Sha256 = "http://www.w3.org/2001/04/xmlenc#sha256";
    private readonly string _connectionString = configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("PostgreSQL connection string is not configured.");

    /// <summary>
    /// Only signs. The credential is read on every call, so a CSID replaced between calls is picked
    /// up.
    /// </summary>
    public async Task<ZatcaGeneratedDocument> SignAsync(ZatcaQueueItem item, ZatcaGeneratedDocument document, CancellationToken ct)
    {
        var credential = await ReadProductionCredentialAsync(item, ct);
        return Sign(document, credential);
    }

    /// <summary>
    /// Expects the output of SignAsync: its hash and XML go into the body unchanged, next to the
    /// queue item's UUID.
    /// </summary>
    public async Task<ZatcaLiveSubmissionResult> SubmitSignedAsync(ZatcaQueueItem item, ZatcaGeneratedDocument signed, CancellationToken ct)
    {
        var credential = await ReadProductionCredentialAsync(item, ct);
        // Only the value CLEARANCE selects clearance; any other submission type is reported.
        var clearance = item.SubmissionType == "CLEARANCE";
        // Clearance-Status 1 goes with the clearance path and 0 with reporting.
        var (status, body) = await ZatcaPortal.PostAsync(http, options.Value, item.Environment,
            clearance ? "invoices/clearance/single" : "invoices/reporting/single",
            new { invoiceHash = signed.HashBase64, uuid = item.InvoiceUuid, invoice = Convert.ToBase64String(Encoding.UTF8.GetBytes(signed.Xml)) },
            credential, new Dictionary<string, string> { ["Clearance-Status"] = clearance ? "1" : "0" }, ct);
        // For example, a 503 from clearance throws "ZATCA_CLEARANCE_REJECTED_503: " followed by
        // ZATCA's body.
        if (status is not (200 or 202))
            throw new InvalidOperationException($"ZATCA_{(clearance ? "CLEARANCE" : "REPORTING")}_REJECTED_{status}: {body}");
        var answer = JsonDocument.Parse(body).RootElement;
        // For clearance, ZATCA's clearedInvoice is base64 XML and is decoded to text here. For
        // reporting, or when that field is missing or null, ClearedXml stays null.
        var cleared = clearance && answer.TryGetProperty("clearedInvoice", out var xml) && xml.GetString() is { } base64
            ? Encoding.UTF8.GetString(Convert.FromBase64String(base64)) : null;
        // The result status is ZATCA's clearanceStatus or reportingStatus string, kept next to the
        // HTTP status and the raw body.
        return new ZatcaLiveSubmissionResult(signed, answer.GetProperty(clearance ? "clearanceStatus" : "reportingStatus").GetString()!, status, body, cleared);
    }

    // The production CSID of the EGS unit that ZatcaRepository.ClaimAsync picked for the invoice.
    private async Task<ZatcaCredential> ReadProductionCredentialAsync(ZatcaQueueItem item, CancellationToken ct)
    {
        long egsUnitId;
        await using (var cn = new NpgsqlConnection(_connectionString))
        {
            await cn.OpenAsync(ct);
            await using var c = cn.CreateCommand();
            // Finds the sale's unit: one bound to the sale's activity, or one with no activity
            // (NULL or 0), skipping retired and transferred units; a NULL lifecycle counts as
            // DRAFT and so qualifies. An exact activity match wins, then the most recently updated
            // unit, then the highest id. For example, for a sale of activity 4, a unit of activity
            // 4 beats a newer unit with no activity.
            c.CommandText = """
SELECT x.id FROM pritezo.fwatir_sale f JOIN pritezo.zatca_egs_units x ON (x.activity_no=f.act_no OR x.activity_no IS NULL OR x.activity_no=0)
 WHERE f.fs_no=@invoice AND COALESCE(x.lifecycle_status,'DRAFT') NOT IN ('RETIRED','TRANSFERRED')
 ORDER BY CASE WHEN x.activity_no=f.act_no THEN 0 ELSE 1 END,x.updated_at DESC,x.id DESC LIMIT 1
""";
            c.Parameters.AddWithValue("invoice", NpgsqlDbType.Bigint, item.InvoiceNo);
            // If no sale or unit matches, the scalar is null and the call stops with
            // ZATCA_SETUP_NOT_FOUND.
            egsUnitId = Convert.ToInt64(await c.ExecuteScalarAsync(ct) ?? throw new InvalidOperationException("ZATCA_SETUP_NOT_FOUND"));
        }
        return await ZatcaPortal.ReadCredentialAsync(_connectionString, vault, egsUnitId, "PRODUCTION", ct);
    }

    // Signs a document of ZatcaDocumentBuilder as ZATCA specifies: the invoice hash is the SHA-256 of the canonical
    // (C14N) invoice without UBLExtensions, cac:Signature and the QR reference; the ECDSA signature is over that hash;
    // the XAdES signed properties carry the signing time and the certificate; the QR keeps the builder's tags 1-5 and
    // gets 6 (hash), 7 (signature), 8 (public key) and 9 (the certificate's signature).
    internal static ZatcaGeneratedDocument Sign(ZatcaGeneratedDocument document, ZatcaCredential credential)
    {
        // Disposed when Sign returns. Its DER bytes feed the certificate digest, KeyInfo and QR
        // tags 8 and 9.
        using var certificate = ZatcaPortal.Certificate(credential.BinarySecurityToken);
        var invoice = XDocument.Parse(document.Xml);
        var root = invoice.Root!;
        // Hashed before any signature part is added, so the digest covers the builder's invoice as
        // it stands. The XPath transforms below name the parts a verifier must strip to get these
        // bytes back.
        var hash = CanonicalHash(root);
        var hashBase64 = Convert.ToBase64String(hash);
        // Left empty here and filled in once signedProperties has been placed inside the invoice.
        var propertiesDigest = new XElement(Ds + "DigestValue");
        // SignData hashes its input again, so ECDSA signs the SHA-256 of the 32 hash bytes. The
        // DER (Rfc3279) form goes into both SignatureValue and QR tag 7.
        var signature = Convert.ToBase64String(credential.PrivateKey.SignData(hash, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        // Signing time is UTC to the second, with no zone suffix. The serial number is read as an
        // unsigned big-endian integer and written in decimal; for example, bytes 01 00 give 256.
        var signedProperties = new XElement(Xades + "SignedProperties", new XAttribute("Id", "xadesSignedProperties"),
            new XElement(Xades + "SignedSignatureProperties",
                new XElement(Xades + "SigningTime", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)),
                new XElement(Xades + "SigningCertificate", new XElement(Xades + "Cert",
                    new XElement(Xades + "CertDigest", Digest(), new XElement(Ds + "DigestValue", Convert.ToBase64String(SHA256.HashData(certificate.RawData)))),
                    new XElement(Xades + "IssuerSerial",
                        new XElement(Ds + "X509IssuerName", certificate.IssuerName.Name),
                        new XElement(Ds + "X509SerialNumber", new BigInteger(certificate.SerialNumberBytes.Span, isUnsigned: true, isBigEndian: true).ToString(CultureInfo.InvariantCulture)))))));
        // Declaring the prefixes on the signature block makes the nested elements serialize with
        // the sig, sac, sbc, ds and xades prefixes. The first reference carries the invoice hash;
        // the second points at the signed properties by their Id.
        var signatures = new XElement(Sig + "UBLDocumentSignatures",
            new XAttribute(XNamespace.Xmlns + "sig", Sig), new XAttribute(XNamespace.Xmlns + "sac", Sac), new XAttribute(XNamespace.Xmlns + "sbc", Sbc),
            new XAttribute(XNamespace.Xmlns + "ds", Ds), new XAttribute(XNamespace.Xmlns + "xades", Xades),
            new XElement(Sac + "SignatureInformation",
                new XElement(Cbc + "ID", "urn:oasis:names:specification:ubl:signature:1"),
                new XElement(Sbc + "ReferencedSignatureID", "urn:oasis:names:specification:ubl:signature:Invoice"),
                new XElement(Ds + "Signature", new XAttribute("Id", "signature"),
                    new XElement(Ds + "SignedInfo",
                        new XElement(Ds + "CanonicalizationMethod", new XAttribute("Algorithm", "http://www.w3.org/2006/12/xml-c14n11")),
                        new XElement(Ds + "SignatureMethod", new XAttribute("Algorithm", "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256")),
                        new XElement(Ds + "Reference", new XAttribute("Id", "invoiceSignedData"), new XAttribute("URI", ""),
                            new XElement(Ds + "Transforms",
                                XPath("not(//ancestor-or-self::ext:UBLExtensions)"), XPath("not(//ancestor-or-self::cac:Signature)"),
                                XPath("not(//ancestor-or-self::cac:AdditionalDocumentReference[cbc:ID='QR'])"),
                                new XElement(Ds + "Transform", new XAttribute("Algorithm", "http://www.w3.org/2006/12/xml-c14n11"))),
                            Digest(), new XElement(Ds + "DigestValue", hashBase64)),
                        new XElement(Ds + "Reference", new XAttribute("Type", "http://www.w3.org/2000/09/xmldsig#SignatureProperties"), new XAttribute("URI", "#xadesSignedProperties"),
                            Digest(), propertiesDigest)),
                    new XElement(Ds + "SignatureValue", signature),
                    new XElement(Ds + "KeyInfo", new XElement(Ds + "X509Data", new XElement(Ds + "X509Certificate", Convert.ToBase64String(certificate.RawData)))),
                    new XElement(Ds + "Object", new XElement(Xades + "QualifyingProperties", new XAttribute("Target", "signature"), signedProperties)))));
        // Inserted as the root's first child. The invoice hash was taken earlier, so this insert
        // does not change it.
        root.AddFirst(new XElement(Ext + "UBLExtensions", new XElement(Ext + "UBLExtension",
            new XElement(Ext + "ExtensionURI", "urn:oasis:names:specification:ubl:dsig:enveloped:xades"),
            new XElement(Ext + "ExtensionContent", signatures))));
        // Digests the canonical form of the signed properties, now that they sit inside the
        // signature block.
        propertiesDigest.Value = Convert.ToBase64String(CanonicalHash(signedProperties));

        // A certificate is a DER sequence of the to-be-signed part, the signature algorithm and
        // the signature bit string. The two reads skip the first two parts so the bit string comes
        // next.
        var certificateSignature = new AsnReader(certificate.RawData, AsnEncodingRules.DER).ReadSequence();
        certificateSignature.ReadEncodedValue(); certificateSignature.ReadEncodedValue();
        var qr = new MemoryStream();
        var builderQr = Convert.FromBase64String(document.QrBase64);
        // The builder's QR is a run of entries, each a tag, one length byte and the value, so the
        // step is 2 plus that length. For example, an entry with tag 1 and length 3 spans 5 bytes,
        // and the next one starts at index 5. Entries tagged above 5 are dropped, so signing again
        // yields a single set of tags 6 to 9.
        for (var i = 0; i < builderQr.Length; i += 2 + builderQr[i + 1])
            if (builderQr[i] <= 5) qr.Write(builderQr, i, 2 + builderQr[i + 1]);
        // Tags 6 and 7 hold the base64 text of the hash and the signature, 8 the DER public key
        // info, and 9 the certificate's raw signature bits. Each length is written as a single
        // byte, as in the builder's entries.
        foreach (var (tag, value) in new (byte, byte[])[] { (6, Encoding.UTF8.GetBytes(hashBase64)), (7, Encoding.UTF8.GetBytes(signature)),
                     (8, certificate.PublicKey.ExportSubjectPublicKeyInfo()), (9, certificateSignature.ReadBitString(out _)) })
        {
            qr.WriteByte(tag); qr.WriteByte((byte)value.Length); qr.Write(value);
        }
        var qrBase64 = Convert.ToBase64String(qr.ToArray());
        // The QR reference and cac:Signature go right after the last AdditionalDocumentReference.
        // The builder's XML must contain one for Last to succeed.
        var pih = root.Elements(Cac + "AdditionalDocumentReference").Last();
        pih.AddAfterSelf(
            new XElement(Cac + "AdditionalDocumentReference", new XElement(Cbc + "ID", "QR"),
                new XElement(Cac + "Attachment", new XElement(Cbc + "EmbeddedDocumentBinaryObject", new XAttribute("mimeCode", "text/plain"), qrBase64))),
            new XElement(Cac + "Signature", new XElement(Cbc + "ID", "urn:oasis:names:specification:ubl:signature:Invoice"),
                new XElement(Cbc + "SignatureMethod", "urn:oasis:names:specification:ubl:dsig:enveloped:xades")));
        // Serialized without formatting so no whitespace is added. The hash returned is the
        // invoice hash, not the signed-properties digest.
        return new ZatcaGeneratedDocument(invoice.ToString(SaveOptions.DisableFormatting), hashBase64, qrBase64);

        // Local helpers build the repeated DigestMethod and XPath Transform elements.
        static XElement Digest() => new(Ds + "DigestMethod", new XAttribute("Algorithm", Sha256));
        static XElement XPath(string expression) => new(Ds + "Transform", new XAttribute("Algorithm", "http://www.w3.org/TR/1999/REC-xpath-19991116"), new XElement(Ds + "XPath", expression));
    }

    /// <summary>
    /// Serializes the element unformatted, reloads it keeping whitespace, runs the XML-DSig C14N
    /// transform over it, and hashes the canonical bytes with SHA-256.
    /// </summary>
    private static byte[] CanonicalHash(XElement element)
    {
        var xml = new XmlDocument { PreserveWhitespace = true };
        xml.LoadXml(element.ToString(SaveOptions.DisableFormatting));
        var c14n = new XmlDsigC14NTransform();
        c14n.LoadInput(xml);
        using var stream = (Stream)c14n.GetOutput(typeof(Stream));
        return SHA256.HashData(stream);
    }
}
