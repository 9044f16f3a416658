/*
 * Immutable records the API exchanges for salon service tasks and technician reports; as records,
 * they compare by value.
 */
namespace DalviVex.Api.Contracts;

public sealed record SalonTaskStatusRequest(
    long UserNo,
    string Status
);

/// <summary>
/// StartedAt and CompletedAt are nullable, so a row can describe a task that has not yet started or
/// finished.
/// </summary>
public sealed record SalonTaskRow(
    long TaskId,
    long SaleNo,
    string InvoiceNo,
    int LineNo,
    long ItemNo,
    string ServiceName,
    decimal Quantity,
    long TechnicianNo,
    string TechnicianName,
    string Status,
    DateTime CreatedAt,
    DateTime? StartedAt,
    DateTime? CompletedAt);

/// <summary>
/// Money fields use decimal, which avoids binary floating-point rounding in sums.
/// </summary>
public sealed record SalonTechnicianReportRow(
    long TechnicianNo,
    string TechnicianName,
    DateTime InvoiceDate,
    long SaleNo,
    string InvoiceNo,
    int LineNo,
    long ServiceNo,
    string ServiceName,
    decimal Quantity,
    decimal AmountBeforeTax,
    decimal TaxAmount,
    decimal AmountIncludingTax,
    decimal Commission);
