/*
 * Declares immutable positional records that shape an invoice monitor listing and an invoice
 * action request.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// Describes one invoice's state; members such as SerialSale, SubmittedFlag, HttpStatus and
/// LastAttemptAt may be null, and Confirm and PostedToTax are ints rather than bools.
/// </summary>
public sealed record ZatcaInvoiceMonitorRow(
    long InvoiceNo,
    long? SerialSale,
    string InvoiceReference,
    DateTime InvoiceDate,
    int OperationType,
    string OperationName,
    string CustomerName,
    decimal Total,
    int Confirm,
    int PostedToTax,
    int? SubmittedFlag,
    string InvoiceStatus,
    string? DocumentReference,
    string ResponseMessage,
    string? DiagnosticCode,
    string? DiagnosticMessage,
    bool CanAutoRepair,
    bool CanRetry,
    int? HttpStatus,
    string? PlatformResult,
    string? PlatformResponse,
    DateTime? LastAttemptAt,
    int AttemptNo,
    string ErrorCategory,
    string ErrorCategoryName,
    string SuggestedAction,
    bool IsPaused,
    bool CanPause,
    bool CanResume);

/// <summary>
/// Pairs one summary with the monitor rows, which are exposed through a read-only list type.
/// </summary>
public sealed record ZatcaInvoiceMonitorResponse(
    ZatcaInvoiceMonitorSummary Summary,
    IReadOnlyList<ZatcaInvoiceMonitorRow> Rows);

/// <summary>
/// Carries only the user number for an invoice action.
/// </summary>
public sealed record ZatcaInvoiceActionRequest(long UserNo);
