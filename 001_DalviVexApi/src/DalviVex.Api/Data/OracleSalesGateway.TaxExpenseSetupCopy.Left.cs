/*
 * Builds the tax expense setup from the user's add rights on three forms and the show-cash
 * setting, all read on one connection. The rights are awaited one after another because they share
 * that connection.
 */
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<TaxExpenseSetup> GetTaxExpenseSetupAsync(long userNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // Any failure, such as an unknown column, counts as no right rather than failing the whole
        // setup.
        async Task<bool> Perm(string form, string column)
        {
            try
            {
                await using var c = cn.CreateCommand();
                // The column name is spliced into the SQL text, so only the fixed literals passed
                // below reach it. A missing row reads as 0, and only the value 1 grants the right.
                c.CommandText = $"SELECT COALESCE((SELECT {column} FROM USERS_FORMS WHERE USER_NO=:U AND FORM_NAME=:F LIMIT 1),0)";
                c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
                c.Parameters.Add("F", NpgsqlDbType.Varchar).Value = form;
                return Convert.ToInt32(await c.ExecuteScalarAsync(ct)) == 1;
            }
            catch { return false; }
        }
        return new TaxExpenseSetup(
            await Perm("fwatir_expenses", "R_ADD"),
            await Perm("old_expenses", "R_ADD"),
            await Perm("sales_account", "R_ADD"),
            await ShowCashEnabledAsync(cn, ct));
    }
}
