namespace DalviVex.Api.Contracts;

/// <summary>
/// One line of a sale that is currently eligible for return.
/// </summary>
public sealed record ReturnableSaleLine(
    long ItemNo,
    string Barcode,
    string Name,
    string UnitName,
    decimal UnitFactor,
    decimal SoldQuantity,
    decimal AlreadyReturnedQuantity,
    decimal ReturnableQuantity,
    decimal InclusiveUnitPrice,
    decimal TaxPercent);
