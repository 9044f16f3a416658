/*
 * Immutable records describe stock transfers from one warehouse to another, each identified by a
 * document number and a transfer number. The search row carries only a line count and an item
 * summary, while the full document holds its list of item lines.
 */
namespace DalviVex.Api.Contracts;

public sealed record WarehouseTransferSearchRow(
    long DocumentNo,
    long TransferNo,
    DateTime Date,
    long FromWarehouseNo,
    string FromWarehouseName,
    long ToWarehouseNo,
    string ToWarehouseName,
    string Notes,
    int LineCount,
    string ItemSummary);

public sealed record WarehouseTransferDocumentLine(
    long ItemNo,
    string Barcode,
    string ItemName,
    string UnitName,
    decimal UnitFactor,
    decimal Quantity,
    decimal BaseQuantity);

public sealed record WarehouseTransferDocument(
    long DocumentNo,
    long TransferNo,
    DateTime Date,
    long FromWarehouseNo,
    string FromWarehouseName,
    long ToWarehouseNo,
    string ToWarehouseName,
    string Notes,
    IReadOnlyList<WarehouseTransferDocumentLine> Lines);
