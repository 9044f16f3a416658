/*
 * Immutable record holding two user numbers, a year, month and decimal amount.
 */
namespace DalviVex.Api.Contracts;

public sealed record MonthlyTargetRequest(
    long ActorUserNo,
    long UserNo,
    int Year,
    int Month,
    decimal Amount);
