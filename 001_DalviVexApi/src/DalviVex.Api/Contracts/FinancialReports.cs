using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalviVex.Api.Contracts;

/// <summary>
/// VAT (tax) declaration figures grouped by rate band.
/// </summary>
public sealed record TaxDeclarationReport(
    DateTime From,
    DateTime To,
    IReadOnlyList<TaxDeclarationBand> Bands,
    decimal TaxDue);

/// <summary>One rate band's sales / purchase / return aggregates and net VAT.</summary>
public sealed record TaxDeclarationBand(
    string Band,
    decimal Sales,
    decimal SalesTax,
    decimal SalesDiscount,
    decimal SalesReturns,
    decimal SalesReturnTax,
    decimal SalesReturnDiscount,
    decimal NetSales,
    decimal NetSalesTax,
    decimal NetSalesDiscount,
    decimal Purchases,
    decimal PurchaseTax,
    decimal PurchaseDiscount,
    decimal PurchaseReturns,
    decimal PurchaseReturnTax,
    decimal PurchaseReturnDiscount,
    decimal NetPurchases,
    decimal NetPurchaseTax,
    decimal NetPurchaseDiscount,
    decimal NetTax);

/// <summary>
/// A journal whose debit/credit no longer balance.
/// </summary>
public sealed record UnbalancedJournalRow(
    long EntryNo,
    long YearNo,
    DateTime Date,
    string? Notes,
    decimal Debit,
    decimal Credit,
    decimal Difference,
    int Lines,
    long ActivityNo);
