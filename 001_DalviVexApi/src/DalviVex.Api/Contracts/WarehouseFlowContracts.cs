/*
 * Declares two immutable positional records: one describing a single warehouse movement line, with
 * its document, warehouses, item, quantities, costs and party, and one holding per-item totals of
 * incoming and outgoing quantities and costs.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// Being a record, two rows compare equal only when every field matches, including the nullable
/// names and the entered, base and factor quantities.
/// </summary>
public sealed record WarehouseFlowRow(
    long DocumentNo,
    DateTime Date,
    int OperationType,
    string OperationName,
    string Direction,
    long WarehouseNo,
    string? WarehouseName,
    long? OtherWarehouseNo,
    string? OtherWarehouseName,
    long ItemNo,
    string? Barcode,
    string? ItemName,
    string? UnitName,
    decimal EnteredQuantity,
    decimal BaseQuantity,
    decimal UnitFactor,
    decimal UnitCost,
    decimal InventoryCost,
    decimal UnitDocumentPrice,
    decimal DocumentValue,
    long? PartyNo,
    string? PartyName,
    string? UserName);

/// <summary>
/// The net quantity and movement rate are stored as given; nothing here derives them from the
/// incoming and outgoing totals.
/// </summary>
public sealed record WarehouseFlowItemSummary(
    long ItemNo,
    string? Barcode,
    string? ItemName,
    decimal IncomingQuantity,
    decimal OutgoingQuantity,
    decimal NetQuantity,
    decimal IncomingCost,
    decimal OutgoingCost,
    decimal MovementRate);
