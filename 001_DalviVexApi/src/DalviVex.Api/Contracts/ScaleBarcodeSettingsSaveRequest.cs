/*
 * Request record carrying the same three fields as ScaleBarcodeSettings.
 */
namespace DalviVex.Api.Contracts;

public sealed record ScaleBarcodeSettingsSaveRequest(string Prefix, int BarcodeLength, int ReadingType);
