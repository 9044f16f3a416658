/*
 * Finds the stock-count header with the highest GARD_NO among INV_GARD rows with AWKAT 'N', the
 * given STORE_NO and START_A_TX equal to the configured GardDefaultUserNo. It returns that header
 * with its INV_GARD_TX lines in TX_NO order, or null when no header matches.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway(ClientDatabaseStore store, ClientApplicationOptions options) : IOracleSalesGateway
{
    public async Task<PendingStockCount?> GetPendingStockCountAsync(long userNo, long warehouseNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "gard", "query_store", ct);
        await using var header = cn.CreateCommand();
        header.CommandText = "SELECT GARD_NO,FYEAR,COALESCE(GYEAR,0),TO_CHAR(DEFINITION_Date,'HH24:MI:SS'),COALESCE(NOTES,'') FROM INV_GARD WHERE AWKAT='N' AND START_A_TX=:S AND STORE_NO=:W ORDER BY GARD_NO DESC LIMIT 1";
        // The caller's userNo is used only for the permission check; START_A_TX is matched against
        // the configured value.
        header.Parameters.Add("S", NpgsqlDbType.Bigint).Value = options.GardDefaultUserNo;
        header.Parameters.Add("W", NpgsqlDbType.Bigint).Value = warehouseNo;
        object? id = null;
        long year = 0, docYear = 0;
        string time = "", notes = "";
        // The reader is disposed before the lines query runs, and id stays null when no header
        // matches, which gives the null result below.
        await using (var headerReader = await header.ExecuteReaderAsync(ct)) if (await headerReader.ReadAsync(ct)) { id = headerReader.GetValue(0); year = Convert.ToInt64(headerReader.GetValue(1).ToString()); docYear = Convert.ToInt64(headerReader.GetValue(2).ToString()); time = headerReader.GetValue(3).ToString() ?? ""; notes = headerReader.GetValue(4).ToString() ?? ""; }
        if (id is null) return null;
        var lines = new List<PendingStockCountLine>();
        await using var lineCommand = cn.CreateCommand();
        // The name falls back from INV_NAME to INV_NAME_A to the item number as text, and numeric
        // columns default to 0.
        lineCommand.CommandText = "SELECT INV_NO,BARCODE,COALESCE(INV_NAME,INV_NAME_A,TO_CHAR(INV_NO)),COALESCE(DEC_TX,0),COALESCE(QTY,0),COALESCE(PRICE_TX,0),COALESCE(card_number,'') FROM INV_GARD_TX WHERE GARD_NO=:G ORDER BY TX_NO";
        lineCommand.Parameters.Add("G", NpgsqlDbType.Bigint).Value = id;
        await using var lineReader = await lineCommand.ExecuteReaderAsync(ct);
        while (await lineReader.ReadAsync(ct)) lines.Add(new PendingStockCountLine(Convert.ToInt64(lineReader.GetValue(0).ToString()), lineReader.GetValue(1).ToString(), lineReader.GetValue(2).ToString() ?? "", Convert.ToDecimal(lineReader.GetValue(3).ToString()), Convert.ToDecimal(lineReader.GetValue(4).ToString()), Convert.ToDecimal(lineReader.GetValue(5).ToString()), lineReader.GetValue(6).ToString()));
        // GARD_NO stays the raw reader value for the parameter and is converted to long only for
        // the result.
        return new PendingStockCount(Convert.ToInt64(id.ToString()), year, docYear, warehouseNo, time, notes, lines);
    }
}
