/*
 * Declares a positional record for one journal entry line's account, amounts and notes.
 */
namespace DalviVex.Api.Contracts;

public sealed record JournalEntryLineRequest(
    long? SerialNo,
    long AccountNo,
    decimal Debit,
    decimal Credit,
    string Notes,
    long? ActivityNo);
