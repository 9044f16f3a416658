/*
 * Records describing print jobs: a receipt for an invoice, a kitchen ticket with its item lines,
 * and a closing report, plus tailoring lines and fields that can hang off a receipt. Each job
 * names a printer and defaults to one copy.
 */
using System.Collections.Generic;

namespace Pritezo.LocalPrintAgent;
internal record ReceiptTailoringField(
    string FieldKey,
    string LabelAr,
    string? Section = null,
    int SortOrder = 0,
    string? LabelEn = null);
internal record ReceiptTailoringLine(
    string? ItemName,
    decimal Quantity,
    string? PersonName,
    string? MeasurementUnit,
    Dictionary<string, decimal>? Measurements,
    Dictionary<string, string>? Specifications,
    List<ReceiptTailoringField>? Fields);
internal record DirectReceiptRequest(
    string PrinterName,
    Models.ReceiptInvoice Invoice,
    int Copies = 1,
    string? ReportName = null);
internal record KitchenTicketLine(
    string? Name,
    decimal Quantity,
    string? Note = null);
/// <summary>
/// Unset, SaleNo is 0 and DailyOrderNo, OrderType and InvoiceNo are null.
/// </summary>
internal record KitchenTicketRequest(
    string PrinterName,
    List<KitchenTicketLine> Lines,
    int Copies = 1,
    long SaleNo = 0,
    string? StationName = null,
    long? DailyOrderNo = null,
    string? OrderType = null,
    bool IsCancellation = false,
    string? InvoiceNo = null);
/// <summary>
/// Closing stays an untyped JsonElement, so this record fixes none of its structure.
/// </summary>
internal record ClosingPrintRequest(
    string PrinterName,
    System.Text.Json.JsonElement Closing,
    int Copies = 1);
