/*
 * Immutable records that carry tax expense data, with no behaviour of their own: a full document
 * with its lines, a short amounts result, and flat rows for search and detail listings.
 */
namespace DalviVex.Api.Contracts;

public sealed record TaxExpenseResponse(
    long DocumentNo,
    long SequenceNo,
    decimal NetAmount,
    decimal TaxAmount,
    decimal TotalAmount);

/// <summary>
/// Supplier, payment account, invoice number and notes are nullable, so a document may leave them
/// empty.
/// </summary>
public sealed record TaxExpenseDocument(
    long DocumentNo,
    long SequenceNo,
    DateTime Date,
    int PaymentType,
    long? SupplierNo,
    string? SupplierName,
    long ExpenseAccountNo,
    long? PaymentAccountNo,
    string? InvoiceNo,
    string? Notes,
    IReadOnlyList<TaxExpenseLine> Lines);

/// <summary>
/// One row per document, carrying its amount totals.
/// </summary>
public sealed record TaxExpenseSearchRow(
    long DocumentNo,
    long SequenceNo,
    DateTime Date,
    int PaymentType,
    string? PaymentName,
    string? SupplierName,
    string? InvoiceNo,
    long ExpenseAccountNo,
    string? ExpenseAccountName,
    decimal NetAmount,
    decimal TaxAmount,
    decimal TotalAmount);

/// <summary>
/// One row per item, repeating the document's header fields on every row.
/// </summary>
public sealed record TaxExpenseDetailRow(
    long DocumentNo,
    long SequenceNo,
    DateTime Date,
    string? PaymentName,
    string? SupplierName,
    string? InvoiceNo,
    long ExpenseAccountNo,
    string? ExpenseAccountName,
    long ItemNo,
    string? Barcode,
    string? Description,
    decimal AmountBeforeTax,
    decimal TaxPercent,
    decimal TaxAmount,
    decimal TotalAmount);
