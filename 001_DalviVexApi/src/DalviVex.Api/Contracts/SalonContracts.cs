/*
 * Immutable positional records carry API data: a customer's credit and sales summary with aged
 * dues, a salon technician, and a technician save request whose number and branch may be left
 * empty.
 */
using System;
using System.Collections.Generic;

namespace DalviVex.Api.Contracts;

/// <summary>
/// Dues are split into four day-range buckets (0–30, 31–60, 61–90, over 90), alongside the limit
/// and utilization figures.
/// </summary>
public sealed record CustomerSalesInsight(
    long CustomerNo,
    decimal Balance,
    decimal CreditLimit,
    decimal CreditUtilizationPercent,
    decimal Due0To30,
    decimal Due31To60,
    decimal Due61To90,
    decimal DueOver90,
    int OldestDebtDays,
    DateTime? LastSaleDate,
    DateTime? LastReceiptDate,
    decimal LastSaleAmount,
    decimal AverageSaleAmount,
    int SaleCount,
    int ReturnCount,
    string Rating,
    IReadOnlyList<string> Alerts);

public sealed record SalonTechnician(
    long TechnicianNo,
    string Name,
    string? Mobile,
    long BranchNo,
    string? Specialty,
    string CommissionType,
    decimal CommissionValue,
    bool Active);

/// <summary>
/// Unlike SalonTechnician, TechnicianNo and BranchNo are nullable here, and Active defaults to true
/// when the constructor call omits it.
/// </summary>
public sealed record SalonTechnicianSaveRequest(
    long UserNo,
    long? TechnicianNo,
    string Name,
    string? Mobile,
    long? BranchNo,
    string? Specialty,
    string CommissionType,
    decimal CommissionValue,
    bool Active = true);
