namespace DalviVex.Api.Contracts;

/// <summary>
/// Header + returnable lines for a sale.
/// </summary>
public sealed record ReturnableSale(
    long SaleNo,
    string InvoiceNo,
    DateTime SaleDate,
    int PaymentType,
    long? CustomerNo,
    string? CustomerName,
    string? MobileNo,
    string? TaxNumber,
    long WarehouseNo,
    string? WarehouseName,
    string OriginalUserName,
    decimal Discount,
    IReadOnlyList<ReturnableSaleLine> Lines);
