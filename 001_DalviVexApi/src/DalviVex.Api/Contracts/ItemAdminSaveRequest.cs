/*
 * Immutable records carry the data for saving an item and its per-unit barcodes and prices.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// The Auto-prefixed fields and TobaccoFee default to null and 0m, so callers may omit them.
/// </summary>
public sealed record ItemAdminSaveRequest(
    long UserNo,
    long? ItemNo,
    string Name,
    string EnglishName,
    string Code,
    long ActivityNo,
    long? CategoryNo,
    long UnitNo,
    decimal Cost,
    decimal RetailInclusive,
    decimal WholesaleBeforeTax,
    decimal TaxPercent,
    bool Active,
    bool DisableWholesalePriceEdit,
    IReadOnlyList<ItemUnitSaveRequest> Units,
    long? AutoBrandNo = null,
    long? AutoModelNo = null,
    long? AutoOriginNo = null,
    long? AutoQualityNo = null,
    IReadOnlyList<long>? AutoAlternateItemNos = null,
    decimal TobaccoFee = 0m);

/// <summary>
/// Each Units entry pairs a barcode and unit with a factor and pre-tax prices.
/// </summary>
public sealed record ItemUnitSaveRequest(
    string Barcode,
    long UnitNo,
    decimal Factor,
    decimal RetailBeforeTax,
    decimal WholesaleBeforeTax,
    bool IsDefault);
