/*
 * Positional records carrying item rows, numbered name pairs and form setup data; rows and setup
 * nest lists of other records.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// TobaccoFee is the only parameter with a default, so callers may omit it and get zero.
/// </summary>
public sealed record ItemAdminRow(
    long ItemNo, string Name, string? EnglishName, string? Code,
    long ActivityNo, string ActivityName, long? CategoryNo, string CategoryName,
    long UnitNo, decimal Cost, decimal RetailBeforeTax, decimal WholesaleBeforeTax,
    decimal RetailInclusive, decimal TaxPercent, bool Active,
    bool DisableWholesalePriceEdit, bool HasImage, IReadOnlyList<ItemUnitRow> Units,
    decimal TobaccoFee = 0m);

/// <summary>
/// Activities, categories and units in ItemAdminSetup all reuse this key-and-name pair.
/// </summary>
public sealed record ItemLookup(long No, string Name);

public sealed record ItemAdminSetup(
    IReadOnlyList<ItemLookup> Activities, IReadOnlyList<ItemLookup> Categories,
    IReadOnlyList<ItemLookup> Units, decimal DefaultTax,
    long UserActivityNo, bool IsManager);
