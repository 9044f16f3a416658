/*
 * Data shapes for gateway routes: a tobacco sale row with its tobacco fee and VAT amounts, an
 * inventory form name, and two requests that carry a user number and a revision, one with a raw
 * JSON sale draft and one that cancels table-order lines by index or all at once.
 */
using System.Text.Json;

namespace DalviVex.Api.Contracts;

public sealed record TobaccoSaleRow(
    long InvoiceNo,
    string ReferenceNo,
    DateTime Date,
    string CustomerName,
    long ItemNo,
    string ItemName,
    string Barcode,
    decimal Quantity,
    decimal UnitPriceWithTax,
    decimal SaleTotalWithTax,
    decimal TobaccoFeePerUnit,
    decimal TobaccoFeeTotal,
    decimal VatPercent,
    decimal VatAmount,
    string UserName);

public static class InventoryFormNames
{
    public const string InventoryQuery = "gard";
}

public sealed record HoldSaleRequest(long UserNo, int Revision, JsonElement Draft);

public sealed record CancelTableOrderRequest(long UserNo, int Revision, string? Reason, int[] LineIndexes, bool CancelAll);
