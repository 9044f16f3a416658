/*
 * Replaces the detail lines of an open stock count and updates its header, all in one serializable
 * PostgreSQL transaction. It first validates the request and checks update permission, then locks
 * the header row. Each line's unit quantity is converted to base units through its barcode factor,
 * and lines are merged per item. Existing detail rows are deleted and reinserted, then notes and
 * warehouse are written. Any failure rolls back and rethrows.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<StockCountResponse> UpdateStockCountAsync(long countNo, StockCountRequest x, CancellationToken ct)
    {
        // Rejects a missing warehouse, an empty line list or any negative quantity before a
        // connection is opened. Zero quantities pass.
        if (x.WarehouseNo <= 0 || x.Lines.Count == 0 || x.Lines.Any(l => l.UnitQuantity < 0)) throw new InvalidOperationException("STOCK_COUNT_LINES_REQUIRED");
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await using var tx = cn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            await RequireFormPermissionAsync(cn, x.UserNo, "gard_mahzan", "update", ct, tx);
            DateTime countDate;
            await using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                // FOR UPDATE locks the header row so concurrent edits of the same count wait. A
                // deleted, finished or absent count returns no row.
                cmd.CommandText = "SELECT G_DATE FROM GARD WHERE G_NO=:G AND COALESCE(G_DELETE,1)=1 AND COALESCE(G_FINSH,0)=0 FOR UPDATE";
                cmd.Parameters.Add("G", NpgsqlDbType.Bigint).Value = countNo;
                var o = await cmd.ExecuteScalarAsync(ct);
                if (o is null or DBNull) throw new InvalidOperationException("STOCK_COUNT_CLOSED_READ_ONLY");
                countDate = Convert.ToDateTime(o);
            }

            var expanded = new List<(long ItemNo,string Name,string Barcode,decimal Factor,decimal BaseQty)>();
            foreach (var line in x.Lines)
            {
                await using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT COALESCE(I.IT_NAME,''),COALESCE(B.TOTAL,1) FROM ITEMS I JOIN BAR_ITEMS B ON B.IT_NO=I.IT_NO WHERE I.IT_NO=:I AND UPPER(B.BAR_NO)=UPPER(:B)";
                cmd.Parameters.Add("I", NpgsqlDbType.Bigint).Value = line.ItemNo;
                cmd.Parameters.Add("B", NpgsqlDbType.Varchar).Value = line.Barcode;
                await using var r = await cmd.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
                if (!await r.ReadAsync(ct)) throw new InvalidOperationException($"COUNT_ITEM_NOT_FOUND:{line.ItemNo}");
                // A null factor becomes 1 through COALESCE, and a factor of zero or less is forced
                // to 1. For example, 3 units on a barcode with factor 12 give a base quantity of
                // 36.
                var factor = Convert.ToDecimal(r.GetValue(1).ToString());
                if (factor <= 0) factor = 1;
                expanded.Add((line.ItemNo, r.GetValue(0).ToString(), line.Barcode, factor, line.UnitQuantity * factor));
            }

            // Lines for the same item are summed in base units. Name, barcode and factor are taken
            // from the item's first line, so ADAD is the total expressed in that first barcode's
            // unit. For example, 2 at factor 12 plus 6 at factor 1 give 30 base and ADAD 30/12 =
            // 2.5.
            var grouped = expanded.GroupBy(v => v.ItemNo)
                .Select(g => { var f = g.First(); var total = g.Sum(v => v.BaseQty); return (ItemNo: g.Key, f.Name, f.Barcode, f.Factor, AdadQuantity: total / f.Factor, BaseQty: total); })
                .ToList();

            await using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Every existing detail row is removed first, so the insert loop fully replaces
                // the lines instead of adding to them.
                cmd.CommandText = "DELETE FROM TAFASIL_GARD WHERE G_NO=:G";
                cmd.Parameters.Add("G", NpgsqlDbType.Bigint).Value = countNo;
                await cmd.ExecuteNonQueryAsync(ct);
            }

            for (int i = 0; i < grouped.Count; i++)
            {
                var line = grouped[i];
                await using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO TAFASIL_GARD(G_NO,IT_NO,Q_NO,T_NAME,M,ADAD,BARCODE) VALUES(:G,:I,:Q,:N,:M,:A,:B)";
                cmd.Parameters.Add("G", NpgsqlDbType.Bigint).Value = countNo;
                cmd.Parameters.Add("I", NpgsqlDbType.Bigint).Value = line.ItemNo;
                cmd.Parameters.Add("Q", NpgsqlDbType.Numeric).Value = line.BaseQty;
                cmd.Parameters.Add("N", NpgsqlDbType.Varchar).Value = line.Name;
                // M is a 1-based sequence that follows the order in which each item first appears
                // in the request.
                cmd.Parameters.Add("M", NpgsqlDbType.Integer).Value = i + 1;
                cmd.Parameters.Add("A", NpgsqlDbType.Numeric).Value = line.AdadQuantity;
                cmd.Parameters.Add("B", NpgsqlDbType.Varchar).Value = line.Barcode;
                await cmd.ExecuteNonQueryAsync(ct);
            }

            await using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE GARD SET NOTE=:N,T_POX=:P WHERE G_NO=:G AND COALESCE(G_FINSH,0)=0";
                // Blank notes are stored as NULL, and other notes are trimmed.
                cmd.Parameters.Add("N", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(x.Notes) ? DBNull.Value : x.Notes.Trim();
                cmd.Parameters.Add("P", NpgsqlDbType.Bigint).Value = x.WarehouseNo;
                cmd.Parameters.Add("G", NpgsqlDbType.Bigint).Value = countNo;
                await cmd.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);
            // The final number is the count of distinct items, not the number of request lines.
            return new StockCountResponse(countNo, countDate, x.WarehouseNo, grouped.Count);
        }
        catch
        {
            // Rolling back undoes the delete and the inserts, so the stored lines stay as they
            // were.
            await tx.RollbackAsync(ct);
            throw;
        }
    }
}
