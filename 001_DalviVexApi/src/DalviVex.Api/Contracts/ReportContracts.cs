/*
 * Immutable records carrying report results: an account statement with opening, period and closing
 * figures and its rows, one trial balance line per account, and a profit-and-loss summary.
 */
namespace DalviVex.Api.Contracts;

public sealed record AccountStatementReport(
    long AccountNo,
    string AccountName,
    int? PartyType,
    DateTime From,
    DateTime To,
    decimal OpeningDebit,
    decimal OpeningCredit,
    decimal OpeningBalance,
    decimal TotalDebit,
    decimal TotalCredit,
    decimal ClosingBalance,
    IReadOnlyList<AccountStatementRow> Rows);

public sealed record TrialBalanceRow(
    long AccountNo,
    string AccountName,
    long? ParentAccountNo,
    int LevelNo,
    decimal OpeningDebit,
    decimal OpeningCredit,
    decimal PeriodDebit,
    decimal PeriodCredit,
    decimal ClosingDebit,
    decimal ClosingCredit,
    decimal Balance);

/// <summary>
/// Profit and loss lines reuse TrialBalanceRow, so they carry the same opening, period and closing
/// columns.
/// </summary>
public sealed record ProfitLossReport(
    IReadOnlyList<TrialBalanceRow> Rows,
    decimal TotalExpenses,
    decimal TotalRevenue,
    decimal NetProfit,
    decimal NetLoss);
