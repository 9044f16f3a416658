/*
 * Declares the request records for label printing: one carries a base64 image to print, one asks
 * for a test label, and one carries full label content. Each gives page size and gap in
 * millimetres, dpi and a printer language.
 */
using System.Drawing.Imaging;
using System.Drawing.Printing;

/// <summary>
/// Defaults describe a 40 by 22 mm label with a 2 mm gap at 203 dpi.
/// </summary>
internal record LabelPrintRequest(
    string ImageBase64,
    string PrinterName,
    int Copies = 1,
    double PageWidthMm = 40,
    double PageHeightMm = 22,
    double GapMm = 2,
    string Language = "auto",
    int Dpi = 203);

internal record RawLabelTestRequest(
    string PrinterName,
    string Language = "auto",
    double PageWidthMm = 40,
    double PageHeightMm = 22,
    double GapMm = 2,
    int Dpi = 203,
    string Barcode = "123456789012");

/// <summary>
/// Unlike the two records above, this one requires every field except BarcodeHeightMm and
/// UnitFactor.
/// </summary>
internal record RawLabelContentRequest(
    string PrinterName,
    string Language,
    int Copies,
    double PageWidthMm,
    double PageHeightMm,
    double GapMm,
    int Dpi,
    string Barcode,
    string CodeType,
    string ItemName,
    string UnitName,
    decimal Price,
    bool ShowPrice,
    bool ShowItemName,
    bool ShowCompanyName,
    string CompanyName,
    string ProductionDate,
    string ExpiryDate,
    double BarcodeHeightMm = 9,
    double UnitFactor = 1);
