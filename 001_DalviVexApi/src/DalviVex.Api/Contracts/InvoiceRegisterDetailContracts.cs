/*
 * Defines an immutable positional record for one report row: invoice, date, operation and party
 * values, plus nullable item, quantity, cost, tax and profit figures.
 */
using System.ComponentModel.DataAnnotations;

namespace DalviVex.Api.Contracts;

/// <summary>
/// DataIssue is the only parameter with a default, so callers may leave it out and the row then
/// holds null there.
/// </summary>
public sealed record InvoiceRegisterDetailRow(
    long InvoiceNo,
    string ReferenceNo,
    DateTime Date,
    int OperationType,
    string OperationName,
    long? PartyNo,
    string PartyName,
    string? Barcode,
    string? ItemName,
    decimal? Quantity,
    decimal? UnitPriceBeforeTax,
    decimal? SaleBeforeTax,
    decimal? UnitCost,
    decimal? TotalCost,
    decimal? TaxPercent,
    decimal? TaxAmount,
    decimal? TotalWithTax,
    decimal? Profit,
    string? UserName,
    string? DataIssue = null);
