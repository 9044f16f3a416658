/*
 * Immutable result records for the balance-sheet and cash-movement reports. The gateway fills them
 * by position, so the order of constructor parameters must match its argument order.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// Difference is the assets total minus the liabilities-plus-equity total. RetainedEarnings and
/// Loss are the positive and negative parts of one retained figure.
/// </summary>
public sealed record BalanceSheetReport(
    IReadOnlyList<TrialBalanceRow> Rows, decimal AssetsTotal, decimal LiabilitiesEquityTotal,
    decimal RetainedEarnings, decimal Loss, decimal Difference);
public sealed record CashMovementReport(
    decimal InvoicesSaleEntry, decimal InvoicesPurchaseEntry, decimal InvoicesSaleExit, decimal InvoicesPurchaseExit,
    decimal SaleCustomerDiscount, decimal PurchaseSupplierDiscount, decimal SalesReturnSupplierDiscount, decimal PurchaseReturnCustomerDiscount,
    decimal SaleNameDate, decimal PurchaseNameDate, decimal SalesReturnNameDate, decimal PurchaseReturnNameDate,
    decimal Receipts, decimal Payments, decimal Replacement, decimal PaidCash, decimal PaidNetwork, decimal JointVentureCharities,
    decimal InvoicesEntryTotal, decimal InvoicesExitTotal, decimal CashTotal, decimal Difference, decimal RemainingInBox);
