namespace DalviVex.Api.Contracts;

/// <summary>Per-customer/party running balance row for the customer-balance screen: each party's
/// aggregate debit, credit and running balance, with the overdue amounts split into age buckets.</summary>
public sealed record PartyBalanceRow(
    long No,
    string Name,
    string? Mobile,
    string? GroupName,
    decimal OpeningBalance,
    decimal Debit,
    decimal Credit,
    decimal Balance,
    string? RepresentativeName,
    DateTime? OldestDebtDate,
    int OverdueDays,
    decimal Due0To30,
    decimal Due31To60,
    decimal Due61To90,
    decimal Due91To120,
    decimal DueOver120);

/// <summary>Seed lists for the customer-balance screen's filter dropdowns.</summary>
public sealed record PartyBalanceSetup(
    IReadOnlyList<MasterLookup> Representatives,
    IReadOnlyList<MasterLookup> Regions,
    bool CanViewAll);
