/*
 * Immutable request and response records for approving a warehouse's stock balance and for
 * submitting a stock order made of item lines.
 */
namespace DalviVex.Api.Contracts;

public sealed record ApproveStockBalanceRequest(
    long UserNo,
    long WarehouseNo,
    string? Notes);

public sealed record ApproveStockBalanceResponse(
    long DocumentNo,
    long AnnualNo,
    DateTime Date,
    int ClosedCountSessions,
    int LineCount);

/// <summary>
/// Barcode may be null, and Quantity is a decimal, so fractional amounts fit.
/// </summary>
public sealed record StockOrderLine(
    long ItemNo,
    string? Barcode,
    decimal Quantity);

public sealed record StockOrderRequest(
    long UserNo,
    long WarehouseNo,
    string? Notes,
    IReadOnlyList<StockOrderLine> Lines);

public sealed record StockOrderResponse(
    long DocumentNo,
    DateTime Date);
