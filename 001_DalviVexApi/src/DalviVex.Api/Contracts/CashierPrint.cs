/*
 * Immutable request and reply records for one cashier print job.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// Omitted arguments mean one copy, direct printing, tailoring measurements included and no report
/// name.
/// </summary>
public sealed record CashierPrintRequest(
    string PrinterName,
    int Copies = 1,
    bool DirectPrint = true,
    string? ReportName = null,
    bool IncludeTailoringMeasurements = true);

public sealed record CashierPrintResponse(
    string PdfUrl,
    bool Printed,
    string PrinterName,
    int Copies);
