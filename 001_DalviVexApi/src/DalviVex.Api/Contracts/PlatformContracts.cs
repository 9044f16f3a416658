namespace DalviVex.Api.Contracts;

// What a route sends to the platform checks (PlatformIntegrationService) and what it gets back.
public sealed record PlatformRequest(long CheckpointNo, long? UserNo, IReadOnlyList<string> Grants);
public sealed record PlatformDocumentRequest(long CheckpointNo, long? UserNo, IReadOnlyList<string> Grants, PlatformFinancialIntent? FinancialIntent = null, string? EndpointCode = null);
public sealed record PlatformFinancialIntent(bool HasFinancialEffect);
public enum PlatformDeliveryIntent { CashierPrint }
public sealed record PlatformAccess(bool IsAllowed, IResult? Failure);
