/*
 * Immutable row for a voucher report, carrying debit and credit account numbers alongside their
 * names, plus amount, note and user.
 */
namespace DalviVex.Api.Contracts;

public sealed record VoucherReportRow(
    long VoucherNo,
    long SerialNo,
    int VoucherType,
    DateTime Date,
    long DebitAccountNo,
    string DebitAccountName,
    long CreditAccountNo,
    string CreditAccountName,
    decimal Amount,
    string Note,
    long UserNo,
    string UserName,
    long ActivityNo);
