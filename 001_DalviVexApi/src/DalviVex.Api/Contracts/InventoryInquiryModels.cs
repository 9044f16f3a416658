/*
 * Immutable records for an inventory inquiry: lookup lists and defaults that set the inquiry up,
 * and one result row per item.
 */
namespace DalviVex.Api.Contracts;

public sealed record InventoryInquirySetup(
    IReadOnlyList<ItemLookup> Warehouses,
    IReadOnlyList<ItemLookup> Activities,
    IReadOnlyList<ItemLookup> Categories,
    long DefaultWarehouseNo,
    long UserActivityNo,
    bool IsManager,
    DateTime BusinessDate);

/// <summary>
/// SaleValue and the three total fields default to zero, so callers may leave them out.
/// </summary>
public sealed record InventoryInquiryRow(
    long ItemNo,
    string Code,
    string ItemName,
    string CategoryName,
    decimal Quantity,
    decimal Cost,
    decimal Value,
    decimal ReorderLevel,
    DateTime? LastMovementDate,
    string Status,
    decimal SaleValue = 0,
    decimal TotalCostValue = 0,
    decimal TotalSaleValue = 0,
    long TotalItems = 0);
