/*
 * Carries one item line of a stock-order document, with unit and quantities.
 */
namespace DalviVex.Api.Contracts;

public sealed record StockOrderDocumentLine(
    long ItemNo,
    string? Barcode,
    string? ItemName,
    string? UnitName,
    decimal UnitFactor,
    decimal Quantity,
    decimal BaseQuantity);
