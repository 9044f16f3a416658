/*
 * Declares three immutable positional records for dashboard alerts, customer follow-up suggestions
 * and customer last-interaction summaries; they carry data only, with value equality and no
 * validation.
 */
using System;

namespace DalviVex.Api.Contracts;
public sealed record DashboardAlert(
    string Kind,
    string Title,
    string Details,
    int Count);
public sealed record CustomerFollowUp(
    long CustomerNo,
    string CustomerName,
    string Mobile,
    string Kind,
    string Priority,
    string Reason,
    string SuggestedAction,
    DateTime? LastSaleDate,
    int DaysWithoutSale,
    long? ItemNo,
    string ItemName,
    decimal Value);
/// <summary>
/// The two dates are nullable but the day counts are plain ints, so a record with no date still
/// carries some integer.
/// </summary>
public sealed record CustomerLastInteraction(
    long CustomerNo,
    string CustomerName,
    string Mobile,
    DateTime? LastSaleDate,
    int DaysSinceLastSale,
    string LastSaleType,
    decimal LastSaleAmount,
    decimal CurrentBalance,
    decimal CreditLimit,
    DateTime? OldestOpenDebtDate,
    int DebtAgeDays,
    string RiskLevel,
    string SuggestedAction);
