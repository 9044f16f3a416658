/*
 * Declares immutable positional records that carry a sale draft's identifiers, payment split, line
 * items, discount approval, consumer, jewelry and tailoring fields, plus a numbered network
 * payment method.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// Trailing parameters have defaults, so callers may omit them and receive zero or null. Record
/// equality compares Lines by reference, not by its items.
/// </summary>
public sealed record SaleDraftRequest(
    string RequestId,
    string DeviceId,
    long UserNo,
    long? CustomerNo,
    SaleMode Mode,
    SalePaymentType PaymentType,
    decimal ReceiptAmount,
    string? MobileNo,
    string? TaxNumber,
    IReadOnlyList<SaleLineRequest> Lines,
    decimal CashReceivedAmount = 0,
    decimal NetworkAmount = 0,
    long? NetworkTypeNo = null,
    Guid? HeldDraftId = null,
    int HeldDraftRevision = 0,
    string? OrderType = null,
    string? Notes = null,
    decimal InvoiceDiscount = 0,
    string? DiscountApprovalLogin = null,
    string? DiscountApprovalPassword = null,
    string? ConsumerName = null,
    string? ConsumerNationality = null,
    string? ConsumerIdentityType = null,
    string? ConsumerIdentityNumber = null,
    string? ConsumerAddress = null,
    bool? JewelryShowExtraDetails = null,
    DateTime? TailoringDeliveryDate = null,
    decimal TailoringDeposit = 0);

/// <summary>
/// Two methods with equal No and Name compare equal.
/// </summary>
public sealed record NetworkPaymentMethod(long No, string Name);
