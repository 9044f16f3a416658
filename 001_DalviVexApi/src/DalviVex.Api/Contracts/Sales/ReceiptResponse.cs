/*
 * Immutable receipt data pairing a customer and debit account with an amount, an optional
 * accounting entry and a PDF link.
 */
using System.ComponentModel.DataAnnotations;

namespace DalviVex.Api.Contracts;

/// <summary>
/// PdfUrl defaults to null, so callers may leave it out.
/// </summary>
public sealed record ReceiptResponse(long ReceiptNo, long ReceiptSerial, long CustomerNo, string? CustomerName, long DebitAccountNo, string? DebitAccountName, decimal Amount, long? AccountingEntryNo, string? PdfUrl = null);
