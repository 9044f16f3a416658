/*
 * Immutable records for tax expenses: a request holding header fields and item lines, each with a
 * pre-tax amount and tax percent, and setup lookup lists with default account numbers.
 */
namespace DalviVex.Api.Contracts;

public sealed record TaxExpenseLine(
    long   ItemNo,
    string Barcode,
    string Description,
    decimal AmountBeforeTax,
    decimal TaxPercent);

/// <summary>
/// Supplier number and name, payment account, invoice number and notes are nullable; the expense
/// account number is not.
/// </summary>
public sealed record TaxExpenseRequest(
    string RequestId,
    long UserNo,
    System.DateTime Date,
    int PaymentType,
    long? SupplierNo,
    string? SupplierName,
    long ExpenseAccountNo,
    long? PaymentAccountNo,
    string? InvoiceNo,
    string? Notes,
    System.Collections.Generic.IReadOnlyList<TaxExpenseLine> Lines);

public sealed record TaxExpenseSetup(
    System.Collections.Generic.IReadOnlyList<MasterLookup> Suppliers,
    System.Collections.Generic.IReadOnlyList<MasterLookup> ExpenseAccounts,
    System.Collections.Generic.IReadOnlyList<MasterLookup> PaymentAccounts,
    long DefaultPaymentAccountNo,
    long DefaultCostCenterNo);
