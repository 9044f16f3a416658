namespace DalviVex.Api.Contracts;

/// <summary>Summary row for stock-order search.</summary>
public sealed record StockOrderSearchRow(
    long DocumentNo,
    DateTime Date,
    string Kind,
    long WarehouseNo,
    string? WarehouseName,
    string? Notes,
    int LineCount,
    string? ItemSummary);
