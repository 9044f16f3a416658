/*
 * Approves a warehouse's pending stock count by turning it into an opening-balance voucher, all
 * inside one serializable transaction. It checks the caller's permission and reads the user's
 * ACT_NO. It confirms that open count sheets exist and, for each item, works out the counted
 * quantity and the expected book quantity. It then writes a TYPE_OP 0 header and one detail row
 * per item, marks the count sheets finished and commits. Any exception rolls back the transaction
 * and is rethrown.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
public async Task<ApproveStockBalanceResponse> ApproveStockBalanceAsync(ApproveStockBalanceRequest request, CancellationToken ct)
{
    await using var connection = new NpgsqlConnection(_connectionString);
    await connection.OpenAsync(ct);
    // Serializable isolation keeps the MAX-based voucher number, the balance query and the final
    // sheet update consistent; a conflicting concurrent approval fails with a serialization error
    // instead of interleaving.
    await using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
    try
    {
        // The permission check runs on the same transaction, before any data is read or written.
        await RequireFormPermissionAsync(connection, request.UserNo, "rasid_open", "insert", ct, transaction);
        var today = DateTime.Today;
        long active;
        await using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // A null ACT_NO defaults to 1. A missing user row yields no value and raises
            // ACTIVE_USER_NOT_FOUND.
            cmd.CommandText = "SELECT COALESCE(U.ACT_NO,1) FROM USERS U WHERE U.US_NO=:U";
            cmd.Parameters.Add("U", NpgsqlDbType.Bigint).Value = request.UserNo;
            var activeValue = await cmd.ExecuteScalarAsync(ct);
            if (activeValue is null || activeValue is DBNull) throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
            active = Convert.ToInt64(activeValue.ToString());
        }

        await using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // A sheet is open when G_FINSH is 0 or null and G_DELETE is 1 or null. The same filter
            // is used in the balance query and in the closing update.
            cmd.CommandText = "SELECT COUNT(*) FROM GARD WHERE T_POX=:P AND COALESCE(G_FINSH,0)=0 AND COALESCE(G_DELETE,1)=1";
            cmd.Parameters.Add("P", NpgsqlDbType.Bigint).Value = request.WarehouseNo;
            if (Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) == 0)
                throw new InvalidOperationException("NO_PENDING_STOCK_COUNT");
        }

        var rows = new List<(long ItemNo, string ItemName, decimal Counted, decimal ExpectedOld, decimal UnitCost)>();
        await using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // C sums counted quantities per item over all open sheets. L picks the highest
            // approved opening voucher for the warehouse, or 0. O takes that voucher's RASID_BOOK
            // as the prior balance. MV adds inbound movements on later vouchers (T_POX matches)
            // and subtracts outbound ones (F_POX matches). Example: prior 10, later inflow 5,
            // outflow 3 gives an expected 12. The CASE takes the first matching branch, so a type
            // 9 voucher with both sides equal to this warehouse adds. Items with no count but a
            // nonzero expected quantity appear with counted 0.
            cmd.CommandText = """
WITH C AS (SELECT D.IT_NO,SUM(COALESCE(D.Q_NO,0)) COUNTED FROM GARD G JOIN TAFASIL_GARD D ON D.G_NO=G.G_NO WHERE G.T_POX=:P AND COALESCE(G.G_FINSH,0)=0 AND COALESCE(G.G_DELETE,1)=1 GROUP BY D.IT_NO), L AS (SELECT COALESCE(MAX(FS_NO),0) FS_NO FROM FWATIR_SALE WHERE TYPE_OP=0 AND COALESCE(RASID_OK,0)=1 AND COALESCE(F_DELETE,1)=1 AND T_POX=:P), O AS (SELECT D.IT_NO,SUM(COALESCE(D.RASID_BOOK,0)) QTY FROM TAFASIL_SALE D CROSS JOIN L WHERE D.FS_NO=L.FS_NO GROUP BY D.IT_NO), MV AS (SELECT D.IT_NO,SUM(CASE WHEN F.TYPE_OP IN(3,4,5,6) AND F.T_POX=:P THEN COALESCE(D.TOTAL,0) WHEN F.TYPE_OP IN(9,11) AND F.T_POX=:P THEN COALESCE(D.TOTAL,0) WHEN F.TYPE_OP IN(1,2,7,8) AND F.F_POX=:P THEN -COALESCE(D.TOTAL,0) WHEN F.TYPE_OP IN(9,10) AND F.F_POX=:P THEN -COALESCE(D.TOTAL,0) ELSE 0 END) QTY FROM FWATIR_SALE F JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO CROSS JOIN L WHERE COALESCE(F.F_DELETE,1)=1 AND F.FS_NO>L.FS_NO GROUP BY D.IT_NO) SELECT I.IT_NO,COALESCE(I.IT_NAME,''),COALESCE(C.COUNTED,0),COALESCE(O.QTY,0)+COALESCE(MV.QTY,0),COALESCE(I.T_COST,0) FROM ITEMS I LEFT JOIN C ON C.IT_NO=I.IT_NO LEFT JOIN O ON O.IT_NO=I.IT_NO LEFT JOIN MV ON MV.IT_NO=I.IT_NO WHERE C.IT_NO IS NOT NULL OR COALESCE(O.QTY,0)+COALESCE(MV.QTY,0)<>0
""";
            cmd.Parameters.Add("P", NpgsqlDbType.Bigint).Value = request.WarehouseNo;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                rows.Add((Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!, Convert.ToDecimal(r.GetValue(2).ToString()), Convert.ToDecimal(r.GetValue(3).ToString()), Convert.ToDecimal(r.GetValue(4).ToString())));
        }

        // This is reached when the open sheets have no detail lines and no item has a nonzero
        // expected balance.
        if (rows.Count == 0) throw new InvalidOperationException("NO_PENDING_STOCK_COUNT");

        long saleNo;
        await using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // The header key comes from a sequence, so a rollback leaves a gap in FS_NO. The
            // later-movement filter in the balance query depends on FS_NO growing.
            cmd.CommandText = "SELECT nextval('fwatir_sale_fs_no') FROM DUAL";
            var key = (await cmd.ExecuteScalarAsync(ct))?.ToString();
            saleNo = Convert.ToInt64(key);
        }
        long voucherNo;
        await using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // Voucher numbers restart each calendar year: the year's highest TW_NO among type 0
            // vouchers plus 1. For example, 7 gives 8, and the first voucher of a year gets 1.
            cmd.CommandText = "SELECT COALESCE(MAX(TW_NO),0)+1 FROM FWATIR_SALE WHERE TYPE_OP=0 AND EXTRACT(YEAR FROM FS_DATE)=EXTRACT(YEAR FROM :D)";
            cmd.Parameters.Add("D", NpgsqlDbType.Timestamp).Value = today;
            voucherNo = Convert.ToInt64((await cmd.ExecuteScalarAsync(ct))?.ToString());
        }

        await using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // RASID_OK=1 makes this header the baseline that L selects on the next approval.
            cmd.CommandText = "INSERT INTO FWATIR_SALE(FS_NO,FS_DATE,FS_DATETIME,TYPE_OP,TW_NO,P_NO,T_POX,RASID_OK,F_DELETE,US_NO,USER_NO,ACT_NO,NOTES,CONFIRM) VALUES(:F,:D,CURRENT_TIMESTAMP,0,:TW,:PN,:P,1,1,:U,:U,:A,:N,1)";
            cmd.Parameters.Add("F", NpgsqlDbType.Bigint).Value = saleNo;
            cmd.Parameters.Add("D", NpgsqlDbType.Timestamp).Value = today;
            cmd.Parameters.Add("TW", NpgsqlDbType.Bigint).Value = voucherNo;
            cmd.Parameters.Add("PN", NpgsqlDbType.Varchar).Value = voucherNo.ToString();
            cmd.Parameters.Add("P", NpgsqlDbType.Bigint).Value = request.WarehouseNo;
            cmd.Parameters.Add("U", NpgsqlDbType.Bigint).Value = request.UserNo;
            cmd.Parameters.Add("A", NpgsqlDbType.Bigint).Value = active;
            // Blank or whitespace-only notes are stored as NULL, and other notes are trimmed.
            cmd.Parameters.Add("N", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(request.Notes) ? DBNull.Value : request.Notes.Trim();
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // TOTAL holds the expected quantity and RASID_BOOK holds the counted one, so the counted
        // figure becomes the prior balance next time. M is a 1-based line number.
        for (var i=0;i<rows.Count;i++)
        {
            var r = rows[i];
            await using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = "INSERT INTO TAFASIL_SALE(FS_NO,IT_NO,IT_NAME,TOTAL,RASID_BOOK,M,T_COST,ACT_NO) VALUES(:F,:I,:N,:T,:R,:M,:C,:A)";
            cmd.Parameters.Add("F", NpgsqlDbType.Bigint).Value = saleNo;
            cmd.Parameters.Add("I", NpgsqlDbType.Bigint).Value = r.ItemNo;
            cmd.Parameters.Add("N", NpgsqlDbType.Varchar).Value = r.ItemName;
            cmd.Parameters.Add("T", NpgsqlDbType.Numeric).Value = r.ExpectedOld;
            cmd.Parameters.Add("R", NpgsqlDbType.Numeric).Value = r.Counted;
            cmd.Parameters.Add("M", NpgsqlDbType.Integer).Value = i + 1;
            cmd.Parameters.Add("C", NpgsqlDbType.Numeric).Value = r.UnitCost;
            cmd.Parameters.Add("A", NpgsqlDbType.Bigint).Value = active;
            await cmd.ExecuteNonQueryAsync(ct);
        }

        int closedCounts;
        await using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // The returned row count is reported to the caller as closedCounts.
            cmd.CommandText = "UPDATE GARD SET G_FINSH=1 WHERE T_POX=:P AND COALESCE(G_FINSH,0)=0 AND COALESCE(G_DELETE,1)=1";
            cmd.Parameters.Add("P", NpgsqlDbType.Bigint).Value = request.WarehouseNo;
            closedCounts = await cmd.ExecuteNonQueryAsync(ct);
        }

        await transaction.CommitAsync(ct);
        // rows.Count is the number of detail lines written, one per item.
        return new ApproveStockBalanceResponse(saleNo, voucherNo, today, closedCounts, rows.Count);
    }
    catch { await transaction.RollbackAsync(ct); throw; }
}
}
