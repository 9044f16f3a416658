/*
 * Immutable records carrying stock count data: a summary with a line count, a full report with its
 * item lines, search result rows, and per-item counted versus book quantities.
 */
using System;
using System.Collections.Generic;

namespace DalviVex.Api.Contracts;

// Response shapes for the stock count (جرد).
public sealed record StockCountResponse(long CountNo, DateTime Date, long WarehouseNo, int LineCount);

/// <summary>
/// Barcode and UnitName are nullable, so consumers must handle items without them.
/// </summary>
public sealed record StockCountReportLine(long ItemNo, string ItemName, string? Barcode,
    string? UnitName, decimal UnitFactor, decimal UnitQuantity, decimal BaseQuantity);
/// <summary>
/// Lines is exposed as a read-only list, so the report offers no way to add or remove lines through
/// it.
/// </summary>
public sealed record StockCountReport(long CountNo, DateTime Date, long WarehouseNo, string? WarehouseName,
    string? Notes, bool Finished, IReadOnlyList<StockCountReportLine> Lines);

/// <summary>
/// Unlike StockCountReport, a search row carries only LineCount rather than the lines themselves.
/// </summary>
public sealed record StockCountSearchRow(long CountNo, DateTime Date, long WarehouseNo,
    string? WarehouseName, string? Notes, bool Finished, int LineCount);

/// <summary>
/// Difference and Cost are stored as given; the record computes nothing from the two quantities.
/// </summary>
public sealed record PendingStockCountLine(long ItemNo, string ItemName, decimal CountedQuantity,
    decimal BookQuantity, decimal Difference, decimal Cost);
