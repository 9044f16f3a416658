/*
 * Immutable positional records: one names a user number and test code to submit, the other
 * describes one compliance test's state.
 */
namespace DalviVex.Api.Zatca;

public sealed record ZatcaComplianceSubmitRequest(long UserNo, string TestCode);

public sealed record ZatcaComplianceTestItem(
    long Id,
    string TestCode,
    string Name,
    string? Profile,
    string DocumentType,
    string Status,
    Guid? Uuid,
    long? Icv,
    DateTimeOffset? LastRunAt,
    string? ResponseSummary,
    bool CanSubmit);
