/*
 * Immutable request and result records for two certificate steps: the compliance request adds an
 * Otp to UserNo, the production request carries only UserNo, and both results share the same
 * fields.
 */
namespace DalviVex.Api.Zatca
{
    using System;
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Text.Json.Serialization;

    public sealed record ZatcaComplianceCsidRequest(long UserNo, string Otp);

    /// <summary>
    /// Only CertificateId is non-nullable, so callers must handle a missing State, RequestId or
    /// ValidTo.
    /// </summary>
    public sealed record ZatcaComplianceCsidResult(
        long CertificateId,
        string? State,
        string? RequestId,
        DateTimeOffset? ValidTo);

    public sealed record ZatcaProductionCsidRequest(long UserNo);

    public sealed record ZatcaProductionCsidResult(
        long CertificateId,
        string? State,
        string? RequestId,
        DateTimeOffset? ValidTo);

}
