namespace DalviVex.Api.Zatca;

/// <summary>
/// لقطة بيانات الفاتورة: بيانات البائع والمشتري والمبالغ (net/vat/gross/discount) والأسطر.
/// </summary>
public sealed record ZatcaInvoiceSnapshot(
    long InvoiceNo,
    string InvoiceReference,
    Guid Uuid,
    int TypeOp,
    DateTimeOffset IssueAt,
    string SellerName,
    string SellerVat,
    string? SellerCommercialRegistration,
    string? SellerStreet,
    string? SellerCity,
    string? SellerDistrict,
    string? SellerPostalCode,
    string? SellerBuilding,
    string? BuyerName,
    string? BuyerVat,
    string? BuyerStreet,
    string? BuyerCity,
    string? BuyerDistrict,
    string? BuyerPostalCode,
    string? BuyerBuilding,
    decimal Discount,
    decimal NetAmount,
    decimal TaxAmount,
    decimal GrossAmount,
    long? OriginalInvoiceNo,
    IReadOnlyList<ZatcaInvoiceLine> Lines,
    string? PreviousInvoiceHash = null);
