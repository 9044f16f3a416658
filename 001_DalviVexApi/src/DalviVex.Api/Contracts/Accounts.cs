/*
 * Immutable records for reading account-tree rows, each linked to an optional parent account, and
 * for a user's request to save an account.
 */
namespace DalviVex.Api.Contracts;

public sealed record AccountTreeRow(long AccountNo, string AccountName, long? ParentAccountNo, int LevelNo, int AccountType, int DebitCreditType, bool HasChildren, bool HasEntries);

public sealed record AccountTreeSaveRequest(long UserNo, long? AccountNo, long? ParentAccountNo, string AccountName, int AccountType, int DebitCreditType);
