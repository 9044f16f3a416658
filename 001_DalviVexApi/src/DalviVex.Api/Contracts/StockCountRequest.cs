/*
 * Stock count request records, where notes, lines and each line's barcode may be null.
 */
namespace DalviVex.Api.Contracts;

public sealed record StockCountRequest(
    long UserNo,
    long WarehouseNo,
    string? Notes,
    IReadOnlyList<StockCountLine>? Lines);

public sealed record StockCountLine(long ItemNo, string? Barcode, decimal UnitQuantity);
