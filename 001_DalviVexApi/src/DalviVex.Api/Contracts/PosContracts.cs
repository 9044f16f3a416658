/*
 * Declares immutable data records for updating an item's unit sale prices and for importing item
 * rows with per-row results; they carry no behavior.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalviVex.Api.Contracts;

public sealed record ItemSalePriceUpdateRequest(
    long UserNo,
    long ItemNo,
    IReadOnlyList<ItemSalePriceUpdateLine> Units);

public sealed record ItemImportRequest(
    long UserNo,
    IReadOnlyList<ItemImportInputRow> Rows);

/// <summary>
/// Every field except RowNumber is nullable, so any column of an input row may be absent.
/// </summary>
public sealed record ItemImportInputRow(
    int RowNumber,
    string? Name,
    string? Barcode,
    string? Category,
    string? Unit,
    decimal? Cost,
    decimal? RetailInclusive,
    decimal? WholesaleInclusive,
    decimal? TaxPercent,
    string? ExternalItemNo,
    decimal? Factor);

/// <summary>
/// Mirrors the input row's columns as non-nullable values, adding Status and Message; ItemNo is its
/// only nullable field.
/// </summary>
public sealed record ItemImportRowResult(
    int RowNumber,
    string Name,
    string Barcode,
    string Category,
    string Unit,
    decimal Cost,
    decimal RetailInclusive,
    decimal WholesaleInclusive,
    decimal TaxPercent,
    string Status,
    string Message,
    long? ItemNo,
    string ExternalItemNo,
    decimal Factor);
