/*
 * Immutable value records for reservations: a full document with a header and its item lines, and
 * a flat row for search results.
 */
namespace DalviVex.Api.Contracts;

using System.Collections.Generic;
using System;

public sealed record ReservationDocumentLine(
    long ItemNo,
    string? Barcode,
    string? ItemName,
    decimal Quantity,
    decimal UnitPrice,
    decimal TaxPercent);

/// <summary>
/// Lines is typed read-only, but the record stores the list reference it is given.
/// </summary>
public sealed record ReservationDocument(
    long ReservationNo,
    long TransferNo,
    DateTime ReservationDate,
    long OriginalUserNo,
    string? UserName,
    long SourceWarehouseNo,
    long TargetWarehouseNo,
    IReadOnlyList<ReservationDocumentLine> Lines);

/// <summary>
/// The search row carries warehouse names instead of numbers, and one total instead of item lines.
/// </summary>
public sealed record ReservationSearchRow(
    long ReservationNo,
    long TransferNo,
    DateTime ReservationDate,
    long UserNo,
    string? UserName,
    string? SourceWarehouse,
    string? TargetWarehouse,
    decimal TotalAmount);
