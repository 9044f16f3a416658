/*
 * Immutable record holding an update install's state, with optional version, progress and error.
 */
namespace DalviVex.Api.Data;

public sealed record UpdateInstallStatus(
    string State,
    string? Version,
    int? Progress,
    string? Error)
{
}
