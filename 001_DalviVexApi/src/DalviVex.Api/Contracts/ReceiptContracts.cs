/*
 * Immutable records for the receipt setup values and for an incoming customer receipt.
 */
namespace DalviVex.Api.Contracts;

public sealed record ReceiptSetupResponse(
    long   CashAccountNo,
    string CashAccountName,
    long   ActivityNo);

/// <summary>
/// Note is the only optional field.
/// </summary>
public sealed record ReceiptRequest(
    string  RequestId,
    long    UserNo,
    long    CustomerNo,
    decimal Amount,
    string? Note);
