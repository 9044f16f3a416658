/*
 * Immutable positional records carrying dashboard and customer-balance figures; none contains
 * logic, so values are set only when each is constructed.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// Nothing here is computed: BalanceAfter and CreditLimitExceeded are passed in as given, so their
/// agreement with the other amounts rests on the constructor's caller.
/// </summary>
public sealed record CustomerBalanceResponse(
    long CustomerNo,
    string CustomerName,
    decimal BalanceBefore,
    decimal MaxCredit,
    decimal CurrentSaleAmount,
    decimal CurrentReceiptAmount,
    decimal BalanceAfter,
    bool CreditLimitExceeded);
/// <summary>
/// Records compare by value, so lookups with equal No and Name are equal.
/// </summary>
public sealed record DashboardLookup(long No, string Name);
public sealed record DashboardTrend(DateTime Date, decimal Sales, decimal Returns, decimal Receipts);
public sealed record DashboardItem(long ItemNo, string Barcode, string Name, decimal Quantity, decimal Amount);
public sealed record DashboardAgent(long UserNo, string Name, decimal Sales, decimal Returns, decimal Receipts);
public sealed record DashboardOperation(long No, DateTime Date, string Type, string Party, decimal Amount, string UserName);
