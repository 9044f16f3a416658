/*
 * Loads one purchase invoice with its item lines over a single open connection. It first checks
 * the user's query permission on the "fwatir_in" form, then reads the header row and returns null
 * if no matching purchase exists. Only after that does it read the detail rows in stored order and
 * combine both into a PurchaseDocument.
 */
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    // Single purchase invoice (FWATIR_SALE TYPE_OP 5 or 6) and its details.
    public async Task<PurchaseDocument?> GetPurchaseAsync(long purchaseNo, long userNo, CancellationToken ct = default)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        // The permission check runs on the same connection before any invoice data is read.
        await RequireFormPermissionAsync(conn, userNo, "fwatir_in", "query", ct);

        string purchaseRef, notes;
        DateTime date;
        int typeOp;
        long traderNo, boxNo, actNo;
        bool committed;
        await using (var header = conn.CreateCommand())
        {
            // A header matches only if TYPE_OP is 5 or 6, BOXIN is null, and F_DELETE is null or
            // 1. Any other row gives the same null result as a missing number.
            header.CommandText = """
                SELECT F.FS_NO,COALESCE(F.P_NO,TO_CHAR(F.FS_NO)),F.FS_DATE,F.TYPE_OP,F.T_NO,COALESCE(F.T_POX,F.F_POX),
                       COALESCE(F.COMMITED_BUY,0),COALESCE(F.NOTES,''),COALESCE(F.ACT_NO,1)
                FROM FWATIR_SALE F WHERE F.FS_NO=:F AND F.TYPE_OP IN(5,6) AND F.BOXIN IS NULL AND COALESCE(F.F_DELETE,1)=1
                """;
            header.Parameters.Add("F", NpgsqlDbType.Bigint).Value = purchaseNo;
            await using var reader = await header.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
            // When no header matches, the method returns null without running the details query.
            if (!await reader.ReadAsync(ct)) return null;
            // P_NO falls back to FS_NO as text, so the reference is never null.
            purchaseRef = reader.GetValue(1).ToString()!;
            date = reader.GetDateTime(2);
            typeOp = Convert.ToInt32(reader.GetValue(3).ToString());
            traderNo = Convert.ToInt64(reader.GetValue(4).ToString());
            boxNo = Convert.ToInt64(reader.GetValue(5).ToString());
            // A null COMMITED_BUY counts as 0, so committed is true only when the stored value is
            // exactly 1.
            committed = Convert.ToInt32(reader.GetValue(6).ToString()) == 1;
            notes = reader.GetValue(7).ToString()!;
            actNo = Convert.ToInt64(reader.GetValue(8).ToString());
        }

        var lines = new List<PurchaseDocumentLine>();
        await using var details = conn.CreateCommand();
        // Unit cost uses COSTBFDIS, then COST_BEFOR_ADAD, then 0. Lines follow column M order.
        details.CommandText = """
            SELECT D.IT_NO,COALESCE(D.BARCODE,TO_CHAR(D.IT_NO)),COALESCE(D.IT_NAME,''),COALESCE(D.ADAD,0),
                   COALESCE(D.COSTBFDIS,COALESCE(D.COST_BEFOR_ADAD,0)),COALESCE(D.DISC_PERCENT,0),COALESCE(D.TEXPERCENT,0),D.EXP_DATE
            FROM TAFASIL_SALE D WHERE D.FS_NO=:F ORDER BY D.M
            """;
        details.Parameters.Add("F", NpgsqlDbType.Bigint).Value = purchaseNo;
        await using var dReader = await details.ExecuteReaderAsync(ct);
        while (await dReader.ReadAsync(ct))
            lines.Add(new PurchaseDocumentLine(Convert.ToInt64(dReader.GetValue(0).ToString()), dReader.GetValue(1).ToString()!,
                dReader.GetValue(2).ToString()!, Convert.ToDecimal(dReader.GetValue(3).ToString()), Convert.ToDecimal(dReader.GetValue(4).ToString()),
                Convert.ToDecimal(dReader.GetValue(5).ToString()), Convert.ToDecimal(dReader.GetValue(6).ToString()),
                dReader.IsDBNull(7) ? null : dReader.GetDateTime(7)));
        return new PurchaseDocument(purchaseNo, purchaseRef, date, typeOp, traderNo, boxNo, committed, notes, lines, actNo);
    }
}
