/*
 * The ZATCA sending status reports job state, whether the job exists and whether the certificate
 * is ready, while the per-user save request only sets the enabled flag.
 */
namespace DalviVex.Api.Contracts;

public sealed record ZatcaSendingSettings(
    bool Enabled,
    string JobState,
    bool JobExists,
    bool CertificateReady);

public sealed record ZatcaSendingSaveRequest(long UserNo, bool Enabled);
