/*
 * Immutable request and response records for moving item quantities from one warehouse to another.
 */
namespace DalviVex.Api.Contracts;

public sealed record WarehouseTransferLine(long ItemNo, string Barcode, decimal Quantity);

public sealed record WarehouseTransferRequest(
    long UserNo,
    long FromWarehouseNo,
    long ToWarehouseNo,
    string? Notes,
    IReadOnlyList<WarehouseTransferLine> Lines,
    bool AllowNegativeStockOverride = false);

public sealed record WarehouseTransferResponse(long DocumentNo, long TransferNo, DateTime Date, string? PdfUrl = null);
