/*
 * Records tax expense invoices. Each post or update validates the request, then does all its work
 * in one serializable transaction on a single connection, rolling back and rethrowing on any
 * exception. Both paths compute net, tax and total with ExpenseTotals, write the FWATIR_SALE
 * header and the TAFASIL_SALE lines, and post the accounting entry through PostExpenseEntry under
 * the document number and sequence.
 */
using System.Data;
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<TaxExpenseResponse> PostTaxExpenseAsync(TaxExpenseRequest x, CancellationToken ct)
    {
        ValidateExpense(x);
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await using var tx = cn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            await RequireFormPermissionAsync(cn, x.UserNo, "fwatir_expenses", "insert", ct, tx);
            // If this request ID is already recorded, the earlier result is returned after a
            // rollback, so a retried post creates no second invoice or entry.
            var duplicate = await FindExpenseByRequest(cn, tx, x.RequestId, ct);
            if (duplicate is not null) { await tx.RollbackAsync(ct); return duplicate; }
            var ctx = await ExpenseContext(cn, tx, x, ct);
            var (net, tax, total) = ExpenseTotals(x);
            // Numbers are taken only after the duplicate check, so a replayed request uses none.
            var (fs, seq) = await NextExpenseNumbers(cn, tx, x.PaymentType, ctx.Act, ct);
            await InsertExpenseHeader(cn, tx, fs, seq, x, ctx, net, tax, total, ct);
            await InsertExpenseDetails(cn, tx, fs, x.Lines, ct);
            await PostExpenseEntry(cn, tx, fs, seq, x.Date.Date, ctx.Act, x.PaymentType, x.SupplierNo, x.ExpenseAccountNo, x.PaymentAccountNo, net, tax, x.InvoiceNo, ct);
            await tx.CommitAsync(ct);
            return new TaxExpenseResponse(fs, seq, net, tax, total);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    public async Task<TaxExpenseResponse> UpdateTaxExpenseAsync(long no, TaxExpenseRequest x, CancellationToken ct)
    {
        ValidateExpense(x);
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await using var tx = cn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            await RequireFormPermissionAsync(cn, x.UserNo, "fwatir_expenses", "update", ct, tx);
            await using var q = cn.CreateCommand();
            q.Transaction = tx;
            // Locks the target row for the rest of the transaction and reads its sequence, which
            // is 0 when TW_NO is null. Only live expense rows, with TYPE_OP 5 or 6 and BOXIN set,
            // qualify; any other case, including a missing row, raises EXPENSE_NOT_FOUND.
            q.CommandText = "SELECT COALESCE(TW_NO,0) FROM FWATIR_SALE WHERE FS_NO=:F AND TYPE_OP IN(5,6) AND BOXIN IS NOT NULL AND COALESCE(F_DELETE,1)=1 FOR UPDATE";
            q.Parameters.Add("F", NpgsqlDbType.Bigint).Value = no;
            if (await q.ExecuteScalarAsync(ct) is not { } value) throw new InvalidOperationException("EXPENSE_NOT_FOUND");
            var seq = Convert.ToInt64(value.ToString());
            var ctx = await ExpenseContext(cn, tx, x, ct);
            var (net, tax, total) = ExpenseTotals(x);
            // The old entry and lines are removed first, so the header, lines and entry are
            // rebuilt from the request under the same number and sequence.
            await DeleteExpenseEntry(cn, tx, no, ct);
            // The command is reused and its next statement binds the same parameter name F, so its
            // parameters are cleared before each new statement.
            q.Parameters.Clear();
            q.CommandText = "DELETE FROM TAFASIL_SALE WHERE FS_NO=:F";
            q.Parameters.Add("F", NpgsqlDbType.Bigint).Value = no;
            await q.ExecuteNonQueryAsync(ct);
            q.Parameters.Clear();
            q.CommandText = "UPDATE FWATIR_SALE SET FS_DATE=TRUNC(:D),P_DATE=TRUNC(:D),TYPE_OP=:OP,T_NO=:T,CUST_NAME=:N,P_NO=:PN,BOXIN=:BI,BOXOUT=:BO,AMOUNT=:AM,NETTAX=:TX,CASH=:C,NOTES=:NO,USER_NO=:U WHERE FS_NO=:F";
            AddHeaderParameters(q, no, x, ctx, net, tax, total);
            await q.ExecuteNonQueryAsync(ct);
            await InsertExpenseDetails(cn, tx, no, x.Lines, ct);
            await PostExpenseEntry(cn, tx, no, seq, x.Date.Date, ctx.Act, x.PaymentType, x.SupplierNo, x.ExpenseAccountNo, x.PaymentAccountNo, net, tax, x.InvoiceNo, ct);
            await tx.CommitAsync(ct);
            return new TaxExpenseResponse(no, seq, net, tax, total);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }
}
