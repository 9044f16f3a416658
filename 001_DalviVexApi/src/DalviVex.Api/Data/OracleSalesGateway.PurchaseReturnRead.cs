/*
 * Loads one purchase-return document with its item lines, after checking the user's query
 * permission on the form. One connection is opened, the permission check runs, the header row is
 * read and its reader closed, then the detail rows are read on the same connection and combined
 * with the header into one result.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<PurchaseReturnDocument> GetPurchaseReturnAsync(long returnNo, long userNo, CancellationToken ct)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        // The permission check runs before either query is issued.
        await RequireFormPermissionAsync(conn, userNo, "fwatir_out", "query", ct);
        await using var cmd = conn.CreateCommand();
        // Only rows whose TYPE_OP is 7 or 8 and whose F_DELETE is 1 or null match, so any other
        // number yields no row.
        cmd.CommandText = """
SELECT COALESCE(TO_NUMBER(F.REF_BACK),0),COALESCE(F.P_NO,TO_CHAR(F.FS_NO)),F.FS_DATE,F.TYPE_OP,F.T_NO,COALESCE(F.CUST_NAME,COALESCE(T.T_NAME,'')),COALESCE(F.F_POX,F.T_POX),COALESCE(F.COMMITED_BUY,1),COALESCE(F.NOTES,''),COALESCE(F.ACT_NO,1)
FROM FWATIR_SALE F LEFT JOIN TYPE_ACCOUNT T ON T.T_NO=F.T_NO WHERE F.FS_NO=:F AND F.TYPE_OP IN(7,8) AND COALESCE(F.F_DELETE,1)=1
""";
        cmd.Parameters.Add("F", NpgsqlDbType.Bigint).Value = returnNo;
        await using var r = await cmd.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
        // A missing header returns null, not an empty document.
        if (!await r.ReadAsync(ct)) return null;
        // Each value goes through ToString and Convert, so any numeric column type parses; a null
        // REF_BACK is already coalesced to 0.
        var sourceInvoiceNo = Convert.ToInt64(r.GetValue(0).ToString());
        var invoiceNo = r.GetValue(1).ToString();
        var invoiceDate = r.GetDateTime(2);
        var operationType = Convert.ToInt32(r.GetValue(3).ToString());
        var typeNo = Convert.ToInt64(r.GetValue(4).ToString());
        var typeName = r.GetValue(5).ToString();
        var publicPrice = Convert.ToInt64(r.GetValue(6).ToString());
        // A null COMMITED_BUY defaults to 1, so the flag is true unless a value other than 1 is
        // stored.
        var commited = Convert.ToInt32(r.GetValue(7).ToString()) == 1;
        var notes = r.GetValue(8).ToString();
        var accountNo = Convert.ToInt64(r.GetValue(9).ToString());
        // Npgsql allows only one open reader per connection, so the header reader must close
        // before the line query runs.
        await r.DisposeAsync();
        var lines = new List<PurchaseDocumentLine>();
        await using var lc = conn.CreateCommand();
        // Lines come back in M order; a missing barcode falls back to the item number as text.
        lc.CommandText = "SELECT IT_NO,COALESCE(BARCODE,TO_CHAR(IT_NO)),COALESCE(IT_NAME,''),COALESCE(ADAD,0),COALESCE(COST_BEFOR_ADAD,0),COALESCE(DISC_PERCENT,0),COALESCE(TEXPERCENT,0),EXP_DATE FROM TAFASIL_SALE WHERE FS_NO=:F ORDER BY M";
        lc.Parameters.Add("F", NpgsqlDbType.Bigint).Value = returnNo;
        await using var lr = await lc.ExecuteReaderAsync(ct);
        while (await lr.ReadAsync(ct))
            lines.Add(new PurchaseDocumentLine(Convert.ToInt64(lr.GetValue(0).ToString()), lr.GetValue(1).ToString(), lr.GetValue(2).ToString(), Convert.ToDecimal(lr.GetValue(3).ToString()), Convert.ToDecimal(lr.GetValue(4).ToString()), Convert.ToDecimal(lr.GetValue(5).ToString()), Convert.ToDecimal(lr.GetValue(6).ToString()), lr.IsDBNull(7) ? null : lr.GetDateTime(7)));
        return new PurchaseReturnDocument(returnNo, sourceInvoiceNo, invoiceNo, invoiceDate, operationType, typeNo, typeName, publicPrice, commited, notes, lines, accountNo);
    }
}
