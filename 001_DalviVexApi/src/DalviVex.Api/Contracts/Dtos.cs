/*
 * Declares immutable request and response records: a journal-entry search row with debit/credit
 * totals, login and first-run setup requests, and a login response with the user's sale
 * permissions and discount limits.
 */
namespace DalviVex.Api.Contracts;

public sealed record JournalEntrySearchRow(
    long EntryNo,
    long YearNo,
    DateTime Date,
    long ActivityNo,
    string ActivityName,
    string Notes,
    int TransferState,
    decimal TotalDebit,
    decimal TotalCredit,
    int LineCount,
    string Accounts);

public sealed record LoginRequest(string UserName, string Password);

/// <summary>
/// Callers that omit BusinessActivity get "retail".
/// </summary>
public sealed record FirstRunSetupRequest(string UserName, string DisplayName, string Password, string BusinessActivity = "retail");

/// <summary>
/// SessionToken is optional and defaults to null.
/// </summary>
public sealed record LoginResponse(
    long UserNo,
    string UserName,
    long Manager,
    long ActivityNo,
    long WarehouseNo,
    bool AllowChangePrice,
    bool CanRetailSale,
    bool CanWholesaleSale,
    bool AllowDiscount,
    decimal MaxDiscountPercent,
    DateTime? DiscountValidFrom,
    DateTime? DiscountValidTo,
    string? SessionToken = null);
