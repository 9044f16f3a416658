/*
 * Immutable record of one import row: item fields, nullable numbers, validation status and
 * message, optional imported item number.
 */
namespace DalviVex.Api.Contracts;

public sealed record ItemImportRowResult(
    long RowNo,
    string ItemName,
    string Barcode,
    string CategoryName,
    string UnitName,
    decimal? UnitFactor,
    decimal? Quantity,
    decimal? SalePrice,
    string ValidationStatus,
    string ValidationMessage,
    long? ImportedItemNo);
