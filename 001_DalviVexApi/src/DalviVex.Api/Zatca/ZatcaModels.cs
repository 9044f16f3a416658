/*
 * Immutable records carry ZATCA invoice data between components: line amounts and tax details,
 * generated XML with its base64 hash and QR, worker queue counts, and a signing request with its
 * result.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalviVex.Api.Zatca;

/// <summary>
/// Amounts use decimal, so sums of prices and taxes avoid binary floating-point rounding.
/// </summary>
public sealed record ZatcaInvoiceLine(
    int LineNo,
    long ItemNo,
    string Name,
    decimal Quantity,
    decimal UnitPriceBeforeTax,
    decimal Discount,
    decimal TaxPercent,
    decimal TaxAmount,
    decimal LineNet,
    decimal LineGross,
    string TaxCategory,
    string TaxExemptionReasonCode,
    string TaxExemptionReason);

/// <summary>
/// XML, hash and QR stay together as one generated result.
/// </summary>
public sealed record ZatcaGeneratedDocument(string Xml, string HashBase64, string QrBase64);

public sealed record ZatcaWorkerHealth(
    bool Enabled,
    string State,
    DateTimeOffset? LastHeartbeat,
    long Ready,
    long Processing,
    long RetryScheduled,
    long Failed);

public sealed record ZatcaCsrRequest(long UserNo);

public sealed record ZatcaCsrResult(
    long CertificateId,
    string State,
    string CsrPem,
    string PublicKeyPem,
    string Fingerprint);
