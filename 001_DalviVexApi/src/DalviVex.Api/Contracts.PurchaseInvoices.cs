using System.Text.Json.Serialization;

namespace DalviVex.Api.Contracts;

/// <summary>A purchase-invoice detail line as submitted by the purchase-invoice screen's grid.</summary>
[method: JsonConstructor]
public sealed record PurchaseLine(
    long ItemNo,
    string? Barcode,
    decimal Quantity,
    decimal CostBeforeTax,
    decimal DiscountPercent,
    decimal TaxPercent,
    DateTime? ExpiryDate)
{
    /// <summary>Convenience constructor that defaults DiscountPercent to 0.</summary>
    public PurchaseLine(long itemNo, string? barcode, decimal quantity, decimal costBeforeTax,
        decimal taxPercent, DateTime? expiryDate)
        : this(itemNo, barcode, quantity, costBeforeTax, 0m, taxPercent, expiryDate) { }
}
