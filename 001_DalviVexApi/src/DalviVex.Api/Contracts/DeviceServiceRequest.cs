/*
 * Two immutable positional records: one holds a device service's customer, device, messaging and
 * label options, the other its outcome counts and flags.
 */
namespace DalviVex.Api.Contracts;

public sealed record DeviceServiceRequest(
    long UserNo,
    string Phone,
    string CustomerName,
    string DeviceName,
    string Status,
    string Problem,
    string Resolution,
    string Message,
    bool SendWhatsApp,
    bool CreateLabel,
    decimal LabelWidthMm,
    decimal LabelHeightMm,
    bool DirectPrint,
    string PrinterName);

/// <summary>
/// Records compare by value, so two responses with identical fields are equal.
/// </summary>
public sealed record DeviceServiceResponse(
    int QueuedMessages,
    bool LabelCreated,
    bool Printed,
    string LabelUrl,
    string FileName);
