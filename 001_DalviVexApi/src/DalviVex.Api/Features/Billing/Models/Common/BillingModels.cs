/*
 * Defines the data shapes the platform server returns for billing and support: a generic envelope
 * and plain records. It also defines one subscription class whose values are set once through init
 * setters, so the only way to change one is to build a new copy.
 */
using DalviVex.Api.Services;

namespace DalviVex.Api.Features.Billing.Models.Common;

// The platform server's JSON: every answer is this envelope; the records below are its data.
public sealed record ApiEnvelope<T>(bool Success, T? Data, string? Message, string? ErrorCode);

public sealed class DalviVexSubscription
{
    public string Status { get; init; } = "";
    public string? PackageCode { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? EndsAt { get; init; }
    public string? LicenseKey { get; init; }
    public DateTimeOffset? LastVerifiedAt { get; init; }

    public static DalviVexSubscription Trial(DateTimeOffset now) => new() { Status = "TRIAL", StartedAt = now };

    /// <summary>
    /// Keeps status, package and both dates, but takes the licence key and verification time from
    /// the arguments, so passing null for either clears it in the copy.
    /// </summary>
    public DalviVexSubscription Clone(string? licenseKey, DateTimeOffset? lastVerifiedAt)
        => new() { Status = Status, PackageCode = PackageCode, StartedAt = StartedAt, EndsAt = EndsAt, LicenseKey = licenseKey, LastVerifiedAt = lastVerifiedAt };
}

public sealed record BillingPackage(string Code, string Name, decimal Price);
public sealed record PaymentAddOn(string Code, string Name, decimal Price);
public sealed record PlatformSubscriptionRequestResult(long Id, string RequestType, string Status);
public sealed record PlatformSupportTicketResult(long Id, string Subject, string Status);
public sealed record PlatformSupportConversation(long TicketId, string Status, IReadOnlyList<PlatformSupportMessage> Messages);
public sealed record PlatformZatcaAccess(Guid Id, string Status);
