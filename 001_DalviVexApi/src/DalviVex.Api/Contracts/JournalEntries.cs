/*
 * Immutable record shapes for a journal entry: one entry with header fields, debit and credit
 * totals and its lines, plus the request used to save one.
 */
namespace DalviVex.Api.Contracts;

public sealed record JournalEntryLine(
    long    SerialNo,
    long    AccountNo,
    string  AccountName,
    decimal Debit,
    decimal Credit,
    string  Notes,
    long    ActivityNo);

/// <summary>
/// Value equality compares Lines with the list's own Equals, which for List&lt;T&gt; and arrays
/// checks the reference, not the elements.
/// </summary>
public sealed record JournalEntryDocument(
    long                       EntryNo,
    long                       YearNo,
    DateTime                   Date,
    long                       ActivityNo,
    string                     ActivityName,
    string                     Notes,
    int                        TransferState,
    int                        EntryType,
    decimal                    TotalDebit,
    decimal                    TotalCredit,
    IReadOnlyList<JournalEntryLine> Lines);

/// <summary>
/// EntryNo is nullable, so a request can be built without an entry number.
/// </summary>
public sealed record JournalEntrySaveRequest(
    string                     RequestId,
    long                       UserNo,
    long?                      EntryNo,
    DateTime                   Date,
    long                       ActivityNo,
    string                     Notes,
    IReadOnlyList<JournalEntryLineRequest> Lines);
