/*
 * Immutable record summarising one warehouse's pending stock count, with its session total and
 * lines.
 */
namespace DalviVex.Api.Contracts;

public sealed record PendingStockCount(
    long WarehouseNo,
    string WarehouseName,
    int SessionCount,
    IReadOnlyList<PendingStockCountLine> Lines);
