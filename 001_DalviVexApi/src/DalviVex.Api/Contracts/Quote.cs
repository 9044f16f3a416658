/*
 * Immutable record shapes for quotes: a draft request with its line entries, the amounts returned
 * for a posted quote, and list and line views.
 */
namespace DalviVex.Api.Contracts;

public sealed record QuoteLineRequest(long ItemNo, string Barcode, decimal Quantity, decimal UnitPrice);

/// <summary>
/// QuoteNo and CustomerNo are nullable, so a draft can leave either out, while UserNo must always
/// be given.
/// </summary>
public sealed record QuoteDraftRequest(long? QuoteNo, long UserNo, long? CustomerNo, string CustomerName, string MobileNo,
    string TaxNumber, SaleMode Mode, string Notes, IReadOnlyList<QuoteLineRequest> Lines);

public sealed record QuotePostResponse(long QuoteNo, string QuoteReference, decimal NetAmount, decimal TaxAmount, decimal GrandTotal);

public sealed record QuoteListItem(long QuoteNo, string QuoteReference, DateTime Date, long? CustomerNo, string? CustomerName,
    SaleMode Mode, decimal GrandTotal);

/// <summary>
/// Unlike QuoteLineRequest, this line also carries ItemName and TaxPercent.
/// </summary>
public sealed record QuoteLine(long ItemNo, string Barcode, string ItemName, decimal Quantity, decimal UnitPrice, decimal TaxPercent);
