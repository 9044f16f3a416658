/*
 * Immutable records carrying a warehouse flow report for a date range, with quantity and cost
 * totals and detail lists.
 */
namespace DalviVex.Api.Contracts;

public sealed record WarehouseFlowReport(
    DateTime From,
    DateTime To,
    long WarehouseNo,
    string WarehouseName,
    string Direction,
    decimal IncomingQuantity,
    decimal OutgoingQuantity,
    decimal NetQuantity,
    decimal IncomingCost,
    decimal OutgoingCost,
    IReadOnlyList<WarehouseFlowRow> Rows,
    IReadOnlyList<WarehouseFlowItemSummary> Items,
    IReadOnlyList<string> Suggestions);

/// <summary>
/// Holds the selectable warehouse lookups alongside one chosen warehouse number and an
/// all-warehouses flag.
/// </summary>
public sealed record WarehouseFlowSetup(
    IReadOnlyList<MasterLookup> Warehouses,
    long WarehouseNo,
    bool AllWarehouses);
