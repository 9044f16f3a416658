/*
 * Immutable, value-compared record of a scale barcode prefix, length and reading type.
 */
namespace DalviVex.Api.Contracts;

public sealed record ScaleBarcodeSettings(string Prefix, int BarcodeLength, int ReadingType);
