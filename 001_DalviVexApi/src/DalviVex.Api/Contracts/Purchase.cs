/*
 * Declares immutable positional records for purchases: setup lookups with defaults, a purchase
 * request with its lines, the resulting document totals, and a status change.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// Activities and DefaultActivityNo may be omitted and then stay null.
/// </summary>
public sealed record PurchaseSetup(
    IReadOnlyList<MasterLookup> Warehouses,
    IReadOnlyList<MasterLookup> Suppliers,
    IReadOnlyList<MasterLookup> CashAccounts,
    long DefaultWarehouseNo,
    long DefaultCashAccountNo,
    IReadOnlyList<MasterLookup>? Activities = null,
    long? DefaultActivityNo = null);

/// <summary>
/// Omitting the trailing arguments yields Confirmed true and ActivityNo null.
/// </summary>
public sealed record PurchaseRequest(
    string RequestId,
    long UserNo,
    long SupplierNo,
    long WarehouseNo,
    int PaymentType,
    DateTime? SupplierInvoiceDate,
    long? CashAccountNo,
    string? ReferenceNo,
    string? Notes,
    IReadOnlyList<PurchaseLine> Lines,
    bool Confirmed = true,
    long? ActivityNo = null);

public sealed record PurchaseResponse(
    long DocumentNo,
    long SequenceNo,
    DateTime Date,
    decimal NetAmount,
    decimal TaxAmount,
    decimal TotalAmount);

/// <summary>
/// Omitted CashAccountNo and ReferenceNo default to null.
/// </summary>
public sealed record PurchaseStatusRequest(
    long UserNo,
    bool Confirmed,
    long? CashAccountNo = null,
    string? ReferenceNo = null);
