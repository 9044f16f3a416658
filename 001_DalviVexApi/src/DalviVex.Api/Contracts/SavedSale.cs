/*
 * Immutable record holding one stored sale: header, customer and consumer details, and its lines.
 */
namespace DalviVex.Api.Contracts;

public sealed record SavedSale(
    long SaleNo,
    string InvoiceNo,
    DateTime SaleDate,
    int PaymentType,
    long? CustomerNo,
    string CustomerName,
    string MobileNo,
    string TaxNumber,
    decimal Discount,
    string ConsumerName,
    string ConsumerNationality,
    string ConsumerIdentityType,
    string ConsumerIdentityNumber,
    string ConsumerAddress,
    bool? JewelryShowExtraDetails,
    IReadOnlyList<SavedSaleLine> Lines)
{
    /// <summary>
    /// Init-only, so they are set by object initializer and default to null and zero when omitted.
    /// </summary>
    public DateTime? TailoringDeliveryDate { get; init; }
    public decimal TailoringDeposit { get; init; }
}
