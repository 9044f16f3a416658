namespace DalviVex.Api.Contracts;

/// <summary>
/// One row of a purchase return.
/// </summary>
public sealed record PurchaseReturnLine(
    long ItemNo,
    string Barcode,
    decimal Quantity,
    decimal? CostBeforeTax = null,
    decimal? TaxPercent = null);
