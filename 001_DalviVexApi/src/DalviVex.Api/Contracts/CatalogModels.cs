/*
 * Immutable records for catalog data: a product with price, stock and tax figures, a response
 * pairing customer and product lists, and the result of resolving a barcode.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// TobaccoFee is the one optional parameter and defaults to zero when omitted.
/// </summary>
public sealed record ProductItem(
    long Id,
    string Barcode,
    string Name,
    string UnitName,
    decimal UnitFactor,
    decimal RetailPrice,
    decimal WholesalePrice,
    decimal Available,
    decimal TaxPercent,
    bool DisableWholesalePriceEdit,
    long CategoryNo,
    string CategoryName,
    bool AllowNegativeStock,
    decimal UnitCost,
    bool HasImage,
    decimal LastPurchasePrice,
    decimal TobaccoFee = 0
);

public sealed record CatalogResponse(
    IReadOnlyList<CustomerItem> Customers,
    IReadOnlyList<ProductItem> Products
);

/// <summary>
/// ItemNo, ItemBarcode and InclusivePrice are nullable, so a result can carry no item or price.
/// </summary>
public sealed record BarcodeResolution(
    bool Found,
    bool IsScale,
    int ReadingType,
    long? ItemNo,
    string? ItemBarcode,
    decimal Quantity,
    decimal? InclusivePrice,
    string Message
);
