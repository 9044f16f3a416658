/*
 * Immutable closing summary: record and receipt ranges, counts, cash and credit totals, and a
 * CanClose flag.
 */
namespace DalviVex.Api.Contracts;

public sealed record AgentClosingSummary(
    long FromRecord,
    long ToRecord,
    int SaleCount,
    int ReturnCount,
    decimal CashSales,
    decimal CreditSales,
    decimal CashReturns,
    decimal CreditReturns,
    decimal Reservations,
    decimal NetReceipts,
    long FromReceipt,
    long ToReceipt,
    decimal TotalSales,
    decimal TotalReturns,
    decimal NetSales,
    bool CanClose
)
{
    /// <summary>
    /// Set only through an object initializer, not the constructor; left unset they default to
    /// zero.
    /// </summary>
    public decimal CashCollected { get; init; }

    public decimal NetworkSales { get; init; }

    public int CashPaymentCount { get; init; }

    public int NetworkPaymentCount { get; init; }
}
