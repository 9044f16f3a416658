/*
 * Holds a snapshot of migration progress, the current step and any error.
 */
namespace DalviVex.Api.Data;

public sealed record MigrationStatus(
    bool Running,
    bool Ready,
    int? Sequence,
    string Name,
    int AppliedCount,
    string? Error = null);
