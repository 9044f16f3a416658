/*
 * Immutable records that carry operations data: per-agent sales, returns and cash movement totals,
 * per-closing-period totals, and the numbered lookups used to set up a party.
 */
namespace DalviVex.Api.Contracts;

public sealed record AgentMovementRow(
    long UserNo,
    string UserName,
    decimal CashSales,
    decimal CreditSales,
    decimal CashReturns,
    decimal CreditReturns,
    decimal Receipts,
    decimal Payments,
    decimal NetMovement,
    int Invoices);

public sealed record AgentClosingPeriodRow(
    long GlobalClosingNo,
    long ClosingNo,
    DateTime Date,
    decimal CashSales,
    decimal Reservations,
    decimal Receipts,
    decimal CreditSales,
    decimal CashTotal);

/// <summary>
/// EnglishName may be left out and is then null.
/// </summary>
public sealed record MasterLookup(long No, string Name, string? EnglishName = null);

/// <summary>
/// DefaultActivityNo is a separate number and is not tied to any entry in Activities.
/// </summary>
public sealed record PartySetup(
    IReadOnlyList<MasterLookup> Activities,
    IReadOnlyList<MasterLookup> CustomerGroups,
    long DefaultActivityNo);
