using System.Text.Json.Serialization;

namespace DalviVex.Api.Zatca;

// Request body for lifecycle actions.
public sealed record ZatcaLifecycleActionRequest(long UserNo, string Reason, string Confirmation);

// Transfer requires a new EGS identity, not loosely bound customer data.
public sealed record ZatcaTransferRequest(
    long UserNo,
    string Reason,
    string Confirmation,
    string NewVatNumber,
    string NewOrganizationName,
    string NewBranchName);

// Operator-safe status projection (never private key/CSID/secret).
public sealed record ZatcaLifecycleStatus(
    long EgsUnitId,
    string Status,
    bool Enabled,
    bool AutoSend,
    DateTimeOffset? PausedAt,
    DateTimeOffset? RetiredAt,
    string? Reason,
    bool PortalRevocationRequired,
    string Guidance);
