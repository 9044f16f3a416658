/*
 * Immutable record of one past closing, holding record and receipt number ranges with monetary
 * totals.
 */
namespace DalviVex.Api.Contracts;

public sealed record AgentClosingHistoryItem(
    long ClosingNo,
    DateTime Date,
    long FirstRecord,
    long LastRecord,
    long FirstReceipt,
    long LastReceipt,
    decimal TotalSales,
    decimal TotalReturns,
    decimal Reservations,
    decimal NetReceipts,
    decimal NetSales
);
