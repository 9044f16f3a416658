/*
 * Immutable customer summary carrying balance, credit limit, mobile and tax numbers.
 */
namespace DalviVex.Api.Contracts;

public sealed record CustomerItem(long Id, string Name, decimal Balance, decimal CreditLimit, string MobileNo, string TaxNumber);
