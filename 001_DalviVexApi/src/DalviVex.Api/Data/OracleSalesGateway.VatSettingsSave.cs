/*
 * Saves VAT settings in one read-committed transaction across ITEMS, BAR_ITEMS and DEFAULT_VAT.
 * The rate must lie in 0..100 and the policy must be keep-inclusive or keep-before-tax; both are
 * checked before any connection opens. Under keep-inclusive, stored prices are first rescaled from
 * each item's old rate to the new one. Then every item gets the new rate and TXT, and the default
 * rate is written. Any failure rolls back and rethrows.
 */
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;
using DalviVex.Api.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway
{
    public async Task<VatSettings> SaveVatSettingsAsync(VatSettingsSaveRequest request, CancellationToken ct)
    {
        if (request.Rate < 0m || request.Rate > 100m) throw new InvalidOperationException("INVALID_VAT_RATE");
        // A disabled VAT is stored as rate 0, so every step below runs as if prices were untaxed;
        // an enabled rate keeps four decimal places.
        var effectiveRate = request.Enabled ? Math.Round(request.Rate, 4) : 0m;
        var policy = (request.PricePolicy ?? "").Trim().ToLowerInvariant();
        if (policy != "keep-inclusive" && policy != "keep-before-tax") throw new InvalidOperationException("INVALID_VAT_PRICE_POLICY");
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        await using var tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
        try
        {
            // This must run before TEXPERCENT is overwritten, because it reads each item's old
            // percentage. Example: old 15, new 5, LOW 100 becomes ROUND(100*115/105,4) = 109.5238,
            // then TXT = ROUND(109.5238*105/100,2) = 115.00, so the tax-inclusive price holds.
            if (policy == "keep-inclusive")
            {
                foreach (var sql in new[]
                {
                    "UPDATE BAR_ITEMS B SET PRICE_1=ROUND(COALESCE(PRICE_1,0)*(100+COALESCE((SELECT I.TEXPERCENT FROM ITEMS I WHERE I.IT_NO=B.IT_NO),0))/(100+:R),4),TOTAL_PRICE=ROUND(COALESCE(TOTAL_PRICE,COALESCE(PRICE_1,0))*(100+COALESCE((SELECT I.TEXPERCENT FROM ITEMS I WHERE I.IT_NO=B.IT_NO),0))/(100+:R),4),PRICE_LOW=ROUND(COALESCE(PRICE_LOW,COALESCE(PRICE_1,0))*(100+COALESCE((SELECT I.TEXPERCENT FROM ITEMS I WHERE I.IT_NO=B.IT_NO),0))/(100+:R),4),TOTAL_PRICE_LOW=ROUND(COALESCE(TOTAL_PRICE_LOW,COALESCE(PRICE_LOW,COALESCE(PRICE_1,0)))*(100+COALESCE((SELECT I.TEXPERCENT FROM ITEMS I WHERE I.IT_NO=B.IT_NO),0))/(100+:R),4)",
                    "UPDATE ITEMS SET LOW=ROUND(COALESCE(LOW,0)*(100+COALESCE(TEXPERCENT,0))/(100+:R),4),HIEGH=ROUND(COALESCE(HIEGH,0)*(100+COALESCE(TEXPERCENT,0))/(100+:R),4)"
                })
                {
                    await using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx; cmd.CommandText = sql; cmd.Parameters.Add("R", NpgsqlDbType.Numeric).Value = effectiveRate; await cmd.ExecuteNonQueryAsync(ct);
                }
            }
            await using (var cmd = conn.CreateCommand())
            {
                // TXT is LOW plus the new rate, to two places; under keep-before-tax LOW is
                // unchanged.
                cmd.Transaction = tx; cmd.CommandText = "UPDATE ITEMS SET TEXPERCENT=:R,TXT=ROUND(COALESCE(LOW,0)*(100+:R)/100,2)"; cmd.Parameters.Add("R", NpgsqlDbType.Numeric).Value = effectiveRate; await cmd.ExecuteNonQueryAsync(ct);
            }
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx; cmd.CommandText = "SELECT COUNT(*) FROM DEFAULT_VAT";
                // Counting and then writing acts as an upsert: UPDATE sets every existing row, and
                // INSERT adds one when the table is empty.
                var exists = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) > 0;
                await using var update = conn.CreateCommand();
                update.Transaction = tx; update.CommandText = exists ? "UPDATE DEFAULT_VAT SET DEF=:R" : "INSERT INTO DEFAULT_VAT(DEF) VALUES(:R)"; update.Parameters.Add("R", NpgsqlDbType.Numeric).Value = effectiveRate; await update.ExecuteNonQueryAsync(ct);
            }
            await tx.CommitAsync(ct);
        }
        catch (Exception) { await tx.RollbackAsync(ct); throw; }
        // Settings are re-read after commit rather than built from the request.
        return await GetVatSettingsAsync(ct);
    }
}
