/*
 * Immutable record holding one catalog item's descriptive fields, price and available amount.
 */
namespace DalviVex.Api.Contracts;
#nullable disable

public sealed record AutoPartsCatalogRow(long ItemNo, string Barcode, string Name, string Brand, string Model, string Origin, string Quality, decimal Price, decimal Available);
