/*
 * Builds the item-administration setup for one user on a single connection. It checks query
 * permission, then reads the user's activity number and manager flag, three ordered lookup lists
 * and the largest default VAT, and packs them into one ItemAdminSetup.
 */
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<ItemAdminSetup> GetItemAdminSetupAsync(long userNo, CancellationToken ct)
    {
        await using NpgsqlConnection cn = new(_connectionString);
        await cn.OpenAsync(ct);
        await RequireItemPermissionAsync(cn, userNo, "query", ct);
        await using NpgsqlCommand uc = cn.CreateCommand();
        // A null activity becomes 1 and a null manager flag becomes 0, so a user row with empty
        // columns still yields values.
        uc.CommandText = "SELECT COALESCE(ACT_NO,1),COALESCE(MANAGER,0) FROM USERS WHERE US_NO=:U";
        uc.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
        long act;
        bool mgr;
        await using (NpgsqlDataReader dr = await uc.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct))
        {
            // An unknown user number raises an error rather than falling back to defaults.
            if (!await dr.ReadAsync(ct)) throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
            act = Convert.ToInt64(dr.GetValue(0).ToString());
            // Only a stored 1 counts as manager, so 2 gives false.
            mgr = Convert.ToInt32(dr.GetValue(1).ToString()) == 1;
        }
        var g1 = await ReadItemLookupsAsync(cn, "SELECT ACT_NO,COALESCE(ACT_NAME,TO_CHAR(ACT_NO)) FROM ACTIVITIES ORDER BY ACT_NAME", ct);
        var g2 = await ReadItemLookupsAsync(cn, "SELECT TA_NO,COALESCE(TA_NAME,TO_CHAR(TA_NO)) FROM TASNIF ORDER BY TA_NAME", ct);
        var g3 = await ReadItemLookupsAsync(cn, "SELECT AL_NO,COALESCE(AL_NAME,TO_CHAR(AL_NO)) FROM ALWAHDA ORDER BY AL_NO", ct);
        var vc = cn.CreateCommand();
        await using (vc)
        {
            // With no VAT rows MAX is null, so vat becomes 0.
            vc.CommandText = "SELECT COALESCE(MAX(DEF),0) FROM DEFAULT_VAT";
            object? s = await vc.ExecuteScalarAsync(ct);
            var vat = Convert.ToDecimal(s?.ToString());
            return new ItemAdminSetup(g1, g2, g3, vat, act, mgr);
        }
    }
}
