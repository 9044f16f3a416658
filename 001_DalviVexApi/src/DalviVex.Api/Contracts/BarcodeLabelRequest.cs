/*
 * Immutable record describing a barcode label print job: the item, label count, optional price and
 * dates, millimetre sizes, and display and printer choices.
 */
using System;

namespace DalviVex.Api.Contracts;
#nullable disable

/// <summary>
/// The last three parameters default to null, so callers may leave out printer language, DPI and
/// gap.
/// </summary>
public sealed record BarcodeLabelRequest(long UserNo, long ItemNo, string Barcode, int Count, decimal? Price, DateTime? ProductionDate, DateTime? ExpiryDate, decimal? LabelWidthMm, decimal? LabelHeightMm, decimal? PageWidthMm, decimal? PageHeightMm, decimal? BarcodeHeightMm, int? Columns, string CodeType, bool ShowPrice, bool ShowItemName, bool ShowCompanyName, bool DirectPrint, string PrinterName, string PrinterLanguage = null, int? PrinterDpi = null, decimal? GapMm = null);
