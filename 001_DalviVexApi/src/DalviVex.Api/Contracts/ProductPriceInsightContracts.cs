namespace DalviVex.Api.Contracts;

/// <summary>Historical price range/last-sold date for a product, scoped twice — system-wide and for one
/// specific customer. A value of <c>null</c> for either price/date means "no data in that scope",
/// never a real zero-price.</summary>
/// <param name="SystemSaleCount">Number of sales that contained this product, system-wide.</param>
/// <param name="CustomerSaleCount">Number of sales that contained this product for the queried
/// customer.</param>
public sealed record ProductPriceInsight(
    long ItemNo,
    string Barcode,
    decimal? SystemMinimum,
    decimal? SystemMaximum,
    decimal? SystemLast,
    DateTime? SystemLastDate,
    decimal? CustomerMinimum,
    decimal? CustomerMaximum,
    decimal? CustomerLast,
    DateTime? CustomerLastDate,
    int SystemSaleCount,
    int CustomerSaleCount);
