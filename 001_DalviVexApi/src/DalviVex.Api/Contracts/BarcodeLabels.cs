/*
 * Immutable barcode-label result: file, PDF and image links, label count, print outcome.
 */
namespace DalviVex.Api.Contracts;

public sealed record BarcodeLabelResponse(
    string FileName,
    string PdfUrl,
    string ImageUrl,
    int Count,
    bool Printed,
    string PrinterName);
