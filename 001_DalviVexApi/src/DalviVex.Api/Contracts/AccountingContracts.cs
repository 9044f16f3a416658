/*
 * Immutable records carry accounting vouchers in and out: a request pairs one debit and one credit
 * account with an amount, and two result shapes return it numbered.
 */
namespace DalviVex.Api.Contracts;

public sealed record AccountingVoucherRequest(string RequestId, long UserNo, int VoucherType, DateTime Date, long ActivityNo, long DebitAccountNo, long CreditAccountNo, decimal Amount, string? ChequeNo, string? Note);

/// <summary>
/// AccountingEntryNo is nullable, so a voucher can come back without an entry number.
/// </summary>
public sealed record AccountingVoucherResponse
    (
        long VoucherNo,
        long SerialNo,
        int VoucherType,
        DateTime Date,
        long DebitAccountNo,
        string? DebitAccountName,
        long CreditAccountNo,
        string? CreditAccountName,
        decimal Amount,
        long? AccountingEntryNo
    );

/// <summary>
/// Unlike the response, this shape adds activity, cheque, note and user name.
/// </summary>
public sealed record AccountingVoucherRow(
    long VoucherNo,
    long SerialNo,
    int VoucherType,
    DateTime Date,
    long ActivityNo,
    long DebitAccountNo,
    string? DebitAccountName,
    long CreditAccountNo,
    string? CreditAccountName,
    decimal Amount,
    string? ChequeNo,
    string? Note,
    string? UserName);
