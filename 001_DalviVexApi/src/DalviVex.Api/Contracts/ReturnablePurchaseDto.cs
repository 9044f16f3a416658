namespace DalviVex.Api.Contracts;

/// <summary>
/// A posted purchase whose lines still have quantity left to
/// return to the supplier.
/// </summary>
public sealed record ReturnablePurchase(
    long PurchaseNo,
    string ReferenceNo,
    DateTime Date,
    int PaymentType,
    long SupplierNo,
    string SupplierName,
    long WarehouseNo,
    IReadOnlyList<ReturnablePurchaseLine> Lines,
    long ActivityNo = 1);

/// <summary>
/// One source line of a returnable purchase with its remaining
/// quantity.
/// </summary>
public sealed record ReturnablePurchaseLine(
    long ItemNo,
    string Barcode,
    string ItemName,
    decimal UnitFactor,
    decimal PurchasedQuantity,
    decimal ReturnedQuantity,
    decimal RemainingQuantity,
    decimal CostBeforeTax,
    decimal TaxPercent,
    DateTime? ExpiryDate);
