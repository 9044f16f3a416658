namespace DalviVex.Api.Contracts;

/// <summary>
/// A single report option surfaced in the Invoice Report Settings
/// modal's dropdown.
/// </summary>
/// <param name="ReportName">Report file identifier (e.g. "A4", "thermal 80MM"). This is what gets stored on the user's settings row.</param>
/// <param name="Description">Human-readable description shown in the dropdown option's body (e.g. "A4 Page Size Invoice Print Layout").</param>
public sealed record InvoiceReportOption(string ReportName, string Description);

/// <summary>
/// POST /api/invoice-settings — body of the Save button on the
/// Invoice Report Settings modal.
/// </summary>
public sealed record InvoiceReportSettingsSaveRequest(
    long UserNo,
    string ReportName,
    int Copies,
    bool AskBeforePrint,
    bool ShowPaymentMenu,
    decimal? MaxSale,
    bool ShowSaveMessage,
    bool AutoNewInvoice,
    bool ShowSaleModeSelector,
    string BusinessActivity = "retail");

/// <summary>
/// One row in the ZATCA error log.
/// </summary>
public sealed record ZatcaErrorRow(
    long Id,
    System.DateTime? LogDate,
    string? ModuleName,
    string? ErrorCode,
    string? ErrorMessage,
    string? Notes);

/// <summary>
/// One person in a customer's tailoring (body-measurement) book.
/// </summary>
/// <param name="PersonNo">The person's number in the measurement book.</param>
/// <param name="CustomerNo">The owning customer's account no.</param>
/// <param name="PersonName">The person's name.</param>
/// <param name="RelationName">The person's relation to the customer.</param>
/// <param name="MeasurementUnit">Unit of the measurement values, e.g. "CM" or "IN".</param>
/// <param name="Measurements">column-name → numeric measurement value.</param>
/// <param name="Specifications">column-name → free-text specification string.</param>
public sealed record TailoringPerson(
    long PersonNo,
    long CustomerNo,
    string PersonName,
    string RelationName,
    string MeasurementUnit,
    System.Collections.Generic.IReadOnlyDictionary<string, decimal> Measurements,
    System.Collections.Generic.IReadOnlyDictionary<string, string>? Specifications = null);
