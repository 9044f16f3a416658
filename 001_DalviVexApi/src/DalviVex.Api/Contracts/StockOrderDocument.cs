namespace DalviVex.Api.Contracts;

/// <summary>Full stock-order document with lines.</summary>
public sealed record StockOrderDocument(
    long DocumentNo,
    DateTime Date,
    string Kind,
    long WarehouseNo,
    string? WarehouseName,
    string? Notes,
    IReadOnlyList<StockOrderDocumentLine> Lines);
