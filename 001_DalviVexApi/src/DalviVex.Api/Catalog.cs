/*
 * Immutable records that describe a versioned catalog payload made of lookup lists and items with
 * their barcodes, plus an import result with counts and a cleanup notice that carries eligible
 * ids.
 */
namespace DalviVex.Api;

public sealed record CatalogPayload(
    int Version,
    List<CatalogLookup> Categories,
    List<CatalogLookup> Units,
    List<CatalogItem> Items);

public sealed record CatalogLookup(long SourceNo, string Name);

public sealed record CatalogItem(
    long SourceNo,
    string Name,
    string EnglishName,
    string Code,
    string CategoryName,
    decimal TaxPercent,
    bool Active,
    decimal Cost,
    List<CatalogBarcode> Barcodes);

/// <summary>
/// Each barcode names its unit and the item names its category by text, not by the SourceNo numbers
/// the lookups carry.
/// </summary>
public sealed record CatalogBarcode(
    string Barcode,
    string UnitName,
    decimal Factor,
    bool IsDefault,
    decimal WholesaleInclusive,
    decimal RetailInclusive);

public sealed record CatalogImportResult(int Imported, int Skipped, int Conflicts, string Summary);

public sealed record ItemCleanupNotice(Guid Id, string Action, long[] EligibleIds);
