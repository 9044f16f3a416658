/*
 * Immutable record shapes for purchase documents: a document with its lines, a delete request
 * carrying only a user number, and a flat search row that pairs each number with a display name.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// ActivityNo is the only optional parameter; omitting it gives 1.
/// </summary>
public sealed record PurchaseDocument(
    long DocumentNo,
    string ReferenceNo,
    DateTime Date,
    int PaymentType,
    long SupplierNo,
    long WarehouseNo,
    bool Confirmed,
    string Notes,
    IReadOnlyList<PurchaseDocumentLine> Lines,
    long ActivityNo = 1);

/// <summary>
/// ExpiryDate is nullable, so a line may have no expiry.
/// </summary>
public sealed record PurchaseDocumentLine(
    long ItemNo,
    string Barcode,
    string ItemName,
    decimal Quantity,
    decimal CostBeforeTax,
    decimal DiscountPercent,
    decimal TaxPercent,
    DateTime? ExpiryDate);

public sealed record PurchaseDeleteRequest(long UserNo);

public sealed record PurchaseSearchRow(
    long DocumentNo,
    string ReferenceNo,
    DateTime Date,
    int PaymentType,
    string PaymentName,
    long SupplierNo,
    string SupplierName,
    long WarehouseNo,
    string WarehouseName,
    bool Confirmed,
    decimal NetAmount,
    decimal TaxAmount,
    decimal TotalAmount,
    string Items);
