/*
 * Immutable records shape a sales reservation exchange: a draft request carries a list of line
 * requests, and the post response returns totals and warehouse numbers.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DalviVex.Api.Contracts;

public sealed record ReservationLineRequest(
    long ItemNo,
    string Barcode,
    decimal Quantity,
    decimal? RequestedUnitPrice
);

public sealed record ReservationDraftRequest(
    string RequestId,
    string DeviceId,
    long UserNo,
    IReadOnlyList<ReservationLineRequest> Lines
);

/// <summary>
/// The last four parameters default to null, false, false and zero, so callers may supply only the
/// first seven.
/// </summary>
public sealed record ReservationPostResponse(
    long ReservationNo,
    long TransferNo,
    decimal NetAmount,
    decimal TaxAmount,
    decimal GrandTotal,
    long SourceWarehouseNo,
    long TargetWarehouseNo,
    string? PdfUrl = null,
    bool AccountingPosted = false,
    bool PdfReady = false,
    int QueuedRecipients = 0
);
