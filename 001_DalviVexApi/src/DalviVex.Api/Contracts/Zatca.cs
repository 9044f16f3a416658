/*
 * Immutable record contracts for a user's ZATCA setup, the request that saves its fields, and the
 * readiness checks the setup carries.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// CertificateExpiresAt is nullable, so a setup can exist without an expiry date.
/// </summary>
public sealed record ZatcaSetup(
    long Id,
    long UserNo,
    string Environment,
    bool Enabled,
    bool AutoSend,
    string CommonName,
    string OrganizationIdentifier,
    string OrganizationUnitName,
    string OrganizationName,
    string CountryCode,
    string InvoiceTypeFlags,
    string LocationAddress,
    string IndustryBusinessCategory,
    string SerialNumber,
    string Stage,
    DateTimeOffset? CertificateExpiresAt,
    bool CsrReady,
    bool Locked,
    IReadOnlyList<ZatcaReadinessCheck> Checks);

/// <summary>
/// Carries the same fields as ZatcaSetup, except Id, the flags, Stage, the expiry and Checks.
/// </summary>
public sealed record ZatcaSetupSaveRequest(
    long UserNo,
    string Environment,
    string CommonName,
    string OrganizationIdentifier,
    string OrganizationUnitName,
    string OrganizationName,
    string CountryCode,
    string InvoiceTypeFlags,
    string LocationAddress,
    string IndustryBusinessCategory,
    string SerialNumber);

/// <summary>
/// Code and Name identify a check, and Passed holds its outcome.
/// </summary>
public sealed record ZatcaReadinessCheck(
    string Code,
    string Name,
    bool Passed,
    string Message);
