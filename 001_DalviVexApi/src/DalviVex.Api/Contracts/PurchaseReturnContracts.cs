/*
 * Immutable data records describe a stored purchase return, per-item return figures and an
 * incoming request to create a return; they hold values only and run no logic.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// ActivityNo defaults to 1 when a caller leaves it out.
/// </summary>
public sealed record PurchaseReturnDocument(
    long DocumentNo,
    long OriginalPurchaseNo,
    string ReferenceNo,
    DateTime Date,
    int PaymentType,
    long SupplierNo,
    string SupplierName,
    long WarehouseNo,
    bool Confirmed,
    string Notes,
    IReadOnlyList<PurchaseDocumentLine> Lines,
    long ActivityNo = 1);

public sealed record PurchaseReturnItemQuote(
    long ItemNo,
    string Barcode,
    string ItemName,
    decimal UnitFactor,
    decimal AvailableQuantity,
    decimal LastPurchasePrice,
    decimal TaxPercent,
    bool AllowNegativeStock);

/// <summary>
/// Only RequestId, UserNo, OriginalPurchaseNo and Lines are required; Confirmed defaults to true,
/// and every other optional field defaults to null.
/// </summary>
public sealed record PurchaseReturnRequest(
    string RequestId,
    long UserNo,
    long OriginalPurchaseNo,
    IReadOnlyList<PurchaseReturnLine> Lines,
    bool Confirmed = true,
    string? Notes = null,
    DateTime? ReturnDate = null,
    string? ReturnInvoiceNo = null,
    long? CashAccountNo = null,
    long? SupplierNo = null,
    long? WarehouseNo = null,
    int? PaymentType = null,
    long? ActivityNo = null);
