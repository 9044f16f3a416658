/*
 * Builds a pending stock-count report for one warehouse on a single connection: a permission
 * check, then the warehouse name, the number of open count drafts, and one line per item comparing
 * counted and expected quantities. Expected stock is the book quantity from the warehouse's latest
 * approved count document, plus the net movements recorded after it.
 */
using System.Data;
using System.Data.Common;
using Microsoft.AspNetCore.DataProtection;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<PendingStockCount> GetPendingStockCountAsync(long userNo, long warehouseNo, CancellationToken ct)
    {
        await using var con = new NpgsqlConnection(_connectionString);
        await con.OpenAsync(ct);
        // This check is awaited before any warehouse data is read.
        await RequireFormPermissionAsync(con, userNo, "rasid_open", "query", ct);
        string warehouseName;
        await using (var nameCommand = con.CreateCommand())
        {
            nameCommand.CommandText = "SELECT COALESCE(P_NAME,TO_CHAR(P_NO)) FROM POX WHERE P_NO=:P";
            nameCommand.Parameters.Add("P", NpgsqlDbType.Bigint).Value = warehouseNo;
            // With no matching POX row the scalar is null and the call throws WAREHOUSE_NOT_FOUND;
            // a null P_NAME falls back to the number as text.
            warehouseName = (await nameCommand.ExecuteScalarAsync(ct))?.ToString() ?? throw new InvalidOperationException("WAREHOUSE_NOT_FOUND");
        }
        int draftCount;
        await using (var draftCommand = con.CreateCommand())
        {
            // A NULL G_FINSH reads as 0 and a NULL G_DELETE as 1, so drafts with unset flags still
            // count as open.
            draftCommand.CommandText = "SELECT COUNT(*) FROM GARD WHERE T_POX=:P AND COALESCE(G_FINSH,0)=0 AND COALESCE(G_DELETE,1)=1";
            draftCommand.Parameters.Add("P", NpgsqlDbType.Bigint).Value = warehouseNo;
            draftCount = Convert.ToInt32(await draftCommand.ExecuteScalarAsync(ct));
        }
        await using var lineCommand = con.CreateCommand();
        // LAST_COUNT falls back to 0 when no approved count exists, so MV then sums every
        // document. Type 9 adds when the warehouse is T_POX and subtracts when it is F_POX.
        // Example: counted 8, book 10, movements +5 and -3 give expected 12 and difference -4.
        lineCommand.CommandText = @"WITH C AS (SELECT D.IT_NO,SUM(COALESCE(D.Q_NO,0)) COUNTED FROM GARD G JOIN TAFASIL_GARD D ON D.G_NO=G.G_NO WHERE G.T_POX=:P AND COALESCE(G.G_FINSH,0)=0 AND COALESCE(G.G_DELETE,1)=1 GROUP BY D.IT_NO),
LAST_COUNT AS (SELECT COALESCE(MAX(FS_NO),0) FS_NO FROM FWATIR_SALE WHERE TYPE_OP=0 AND COALESCE(RASID_OK,0)=1 AND COALESCE(F_DELETE,1)=1 AND T_POX=:P),
O AS (SELECT D.IT_NO,SUM(COALESCE(D.RASID_BOOK,0)) QTY FROM TAFASIL_SALE D CROSS JOIN LAST_COUNT L WHERE D.FS_NO=L.FS_NO GROUP BY D.IT_NO),
MV AS (SELECT D.IT_NO,SUM(CASE WHEN F.TYPE_OP IN(3,4,5,6) AND F.T_POX=:P THEN COALESCE(D.TOTAL,0) WHEN F.TYPE_OP IN(9,11) AND F.T_POX=:P THEN COALESCE(D.TOTAL,0) WHEN F.TYPE_OP IN(1,2,7,8) AND F.F_POX=:P THEN -COALESCE(D.TOTAL,0) WHEN F.TYPE_OP IN(9,10) AND F.F_POX=:P THEN -COALESCE(D.TOTAL,0) ELSE 0 END) QTY FROM FWATIR_SALE F JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO CROSS JOIN LAST_COUNT L WHERE COALESCE(F.F_DELETE,1)=1 AND F.FS_NO>L.FS_NO GROUP BY D.IT_NO)
SELECT I.IT_NO,COALESCE(I.IT_NAME,''),COALESCE(C.COUNTED,0),COALESCE(O.QTY,0)+COALESCE(MV.QTY,0),COALESCE(C.COUNTED,0)-COALESCE(O.QTY,0)-COALESCE(MV.QTY,0),COALESCE(I.T_COST,0)
FROM ITEMS I LEFT JOIN C ON C.IT_NO=I.IT_NO LEFT JOIN O ON O.IT_NO=I.IT_NO LEFT JOIN MV ON MV.IT_NO=I.IT_NO WHERE C.IT_NO IS NOT NULL OR COALESCE(O.QTY,0)+COALESCE(MV.QTY,0)<>0 ORDER BY I.IT_NAME";
        lineCommand.Parameters.Add("P", NpgsqlDbType.Bigint).Value = warehouseNo;
        var lines = new List<PendingStockCountLine>();
        await using var reader = await lineCommand.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) lines.Add(new PendingStockCountLine(Convert.ToInt64(reader.GetValue(0).ToString()), reader.GetValue(1).ToString()!, Convert.ToDecimal(reader.GetValue(2).ToString()), Convert.ToDecimal(reader.GetValue(3).ToString()), Convert.ToDecimal(reader.GetValue(4).ToString()), Convert.ToDecimal(reader.GetValue(5).ToString())));
        return new PendingStockCount(warehouseNo, warehouseName, draftCount, lines);
    }
}
