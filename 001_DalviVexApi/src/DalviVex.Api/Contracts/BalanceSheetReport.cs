/*
 * Immutable record carrying trial balance rows alongside balance sheet totals, profit, loss and
 * difference.
 */
namespace DalviVex.Api.Contracts;

public sealed record BalanceSheetReport(
    IReadOnlyList<TrialBalanceRow> Rows,
    decimal TotalAssets,
    decimal TotalLiabilitiesAndEquity,
    decimal NetProfit,
    decimal NetLoss,
    decimal Difference);
