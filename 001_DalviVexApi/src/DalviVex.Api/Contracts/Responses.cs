/*
 * Declares positional records returned for an item import run and for one item's per-warehouse
 * stock.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// Carries row and item counts, a commit flag and the per-row results.
/// </summary>
public sealed record ItemImportResult(
    int TotalRows,
    int ReadyRows,
    int WarningRows,
    int ErrorRows,
    int SkippedRows,
    int ImportedRows,
    int ReadyItems,
    int ImportedItems,
    bool Committed,
    IReadOnlyList<ItemImportRowResult> Rows);

public sealed record ItemWarehouseStockRow(
    long WarehouseNo,
    string WarehouseName,
    decimal BaseQuantity,
    decimal UnitQuantity,
    bool IsUserWarehouse);

/// <summary>
/// Holds one item's totals with its warehouse rows nested inside; Barcode and UnitName may be null.
/// </summary>
public sealed record ItemWarehouseStockReport(
    long ItemNo,
    string ItemName,
    string? Barcode,
    string? UnitName,
    decimal UnitFactor,
    decimal TotalBaseQuantity,
    decimal TotalUnitQuantity,
    IReadOnlyList<ItemWarehouseStockRow> Warehouses);
