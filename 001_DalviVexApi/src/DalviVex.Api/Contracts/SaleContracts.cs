/*
 * Immutable record holding a posted sale's numbers, amounts and optional order details.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// The last three values default to null, so callers can leave them out.
/// </summary>
public sealed record SalePostResponse(
    long SaleNo,
    string InvoiceNo,
    decimal NetAmount,
    decimal TaxAmount,
    decimal GrandTotal,
    string? PdfUrl = null,
    long? DailyOrderNo = null,
    string? OrderType = null);
