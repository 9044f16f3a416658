/// <summary>
/// Four immutable records hold update status, release metadata and install scheduling data, each
/// compared by value as records are.
/// </summary>
internal sealed record UpdateStatus(
    string State,
    string? Version,
    int? Progress,
    string? Error,
    DateTimeOffset? ScheduledAt);

internal sealed record ReleaseInfo(
    string Version,
    string File,
    string DownloadUrl,
    long Bytes,
    string Sha256,
    string Importance,
    DateTimeOffset? MandatoryAfter);

/// <summary>
/// InstallAt may be null here but is required in UpdateSchedule; WaitForAppExit is false when
/// omitted.
/// </summary>
internal sealed record UpdateScheduleRequest(
    DateTimeOffset? InstallAt,
    string Version,
    bool WaitForAppExit = false);

internal sealed record UpdateSchedule(
    DateTimeOffset InstallAt,
    string Version,
    bool WaitForAppExit,
    DateTimeOffset CreatedAt);
