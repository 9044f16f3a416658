namespace DalviVex.Api.Contracts;

/// <summary>Retail / wholesale tax-inclusive barcode prices only (no cost, names, tax% in payload).</summary>
public sealed record ItemSalePriceUpdateLine(
    string Barcode,
    decimal RetailInclusive,
    decimal WholesaleInclusive,
    bool IsNew = false,
    long? UnitNo = null,
    decimal? Factor = null);
