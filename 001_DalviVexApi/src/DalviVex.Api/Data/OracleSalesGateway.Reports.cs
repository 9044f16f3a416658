using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway
{
    /// <summary>
    /// Lowercases the form name, maps it to a fixed table and key column, checks delete permission
    /// on the same connection, then deletes the rows whose key equals no. An unknown form name
    /// throws before any connection is opened.
    /// </summary>
    public async Task DeleteInventoryReferenceAsync(string formName, long userNo, long no, CancellationToken ct)
    { formName = formName.ToLowerInvariant();
        // Example: "Units" becomes "units", which maps to ("ALWAHDA", "AL_NO") and yields DELETE
        // FROM ALWAHDA WHERE AL_NO=:N. Only these fixed identifiers reach the interpolated SQL,
        // while the number travels as a parameter.
        var map = formName switch { "tasnif" => ("TASNIF", "TA_NO"), "pox" => ("POX", "P_NO"), "units" => ("ALWAHDA", "AL_NO"), _ => throw new InvalidOperationException("UNSUPPORTED_INVENTORY_FORM") };
        // The permission check runs first, so if it throws, nothing is deleted. The affected-row
        // count is ignored, so a number matching no row completes without error.
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct); await RequireFormPermissionAsync(cn, userNo, formName, "delete", ct); await using var c = cn.CreateCommand(); c.CommandText = $"DELETE FROM {map.Item1} WHERE {map.Item2}=:N"; c.Parameters.Add("N", NpgsqlDbType.Bigint).Value = no; await c.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Reads columns by position 0 to 9, so the caller's SELECT must return them in that order.
    /// Values pass through ToString before Convert, which accepts numeric or text column types. A
    /// null column 8 gives a null date, and the last four fields are always zero.
    /// </summary>
    private static async Task<IReadOnlyList<global::DalviVex.Api.Contracts.InventoryInquiryRow>> ReadInquiryRows(NpgsqlCommand c,CancellationToken ct){var rows=new List<global::DalviVex.Api.Contracts.InventoryInquiryRow>();await using var r=await c.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),r.GetValue(1).ToString()!,r.GetValue(2).ToString()!,r.GetValue(3).ToString()!,Convert.ToDecimal(r.GetValue(4).ToString()),Convert.ToDecimal(r.GetValue(5).ToString()),Convert.ToDecimal(r.GetValue(6).ToString()),Convert.ToDecimal(r.GetValue(7).ToString()),r.IsDBNull(8)?null:Convert.ToDateTime(r.GetValue(8)),r.GetValue(9).ToString()!,0m,0m,0m,0L));return rows;}

    /// <summary>
    /// Reads the header, then the lines, over one connection after the query permission check for
    /// "gard_mahzan".
    /// </summary>
    public async Task<StockCountReport> GetStockCountReportAsync(long userNo,long countNo,CancellationToken ct)
    {await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);await RequireFormPermissionAsync(cn,userNo,"gard_mahzan","query",ct);DateTime date;long warehouseNo;string warehouseName;string? notes;bool finished;
        // The header reader sits in its own using block so it closes before the detail query runs
        // on the same connection. A null G_DELETE counts as 1, and any other value makes the count
        // not found. A missing POX name falls back to the warehouse number's text. finished is
        // true only when G_FINSH is 1, and null means false.
        await using(var h=cn.CreateCommand()){h.CommandText="SELECT G.G_DATE,G.T_POX,COALESCE(P.P_NAME,TO_CHAR(G.T_POX)),G.NOTE,COALESCE(G.G_FINSH,0) FROM GARD G LEFT JOIN POX P ON P.P_NO=G.T_POX WHERE G.G_NO=:G AND COALESCE(G.G_DELETE,1)=1";h.Parameters.Add("G",NpgsqlDbType.Bigint).Value=countNo;await using var r=await h.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow,ct);if(!await r.ReadAsync(ct))throw new InvalidOperationException("STOCK_COUNT_NOT_FOUND");date=Convert.ToDateTime(r.GetValue(0));warehouseNo=Convert.ToInt64(r.GetValue(1).ToString());warehouseName=r.GetValue(2).ToString()!;notes=r.IsDBNull(3)?null:r.GetValue(3).ToString();finished=Convert.ToInt32(r.GetValue(4).ToString())==1;}
        // The inner join on ITEMS drops lines whose item is missing. Barcodes match
        // case-insensitively. Column 5 prefers ADAD, otherwise it divides Q_NO by the unit TOTAL
        // (default 1): Q_NO 24 with TOTAL 12 gives 2.
        var rows=new List<StockCountReportLine>();await using var d=cn.CreateCommand();d.CommandText="SELECT D.IT_NO,COALESCE(I.IT_NAME,D.T_NAME),COALESCE(D.BARCODE,''),COALESCE(U.AL_NAME,''),COALESCE(B.TOTAL,1),COALESCE(D.ADAD,COALESCE(D.Q_NO,0)/NULLIF(COALESCE(B.TOTAL,1),0)),COALESCE(D.Q_NO,0)\nFROM TAFASIL_GARD D JOIN ITEMS I ON I.IT_NO=D.IT_NO LEFT JOIN BAR_ITEMS B ON B.IT_NO=D.IT_NO AND UPPER(B.BAR_NO)=UPPER(D.BARCODE) LEFT JOIN ALWAHDA U ON TO_CHAR(U.AL_NO)=B.UNITS\nWHERE D.G_NO=:G ORDER BY D.M,D.IT_NO";d.Parameters.Add("G",NpgsqlDbType.Bigint).Value=countNo;await using var rd=await d.ExecuteReaderAsync(ct);while(await rd.ReadAsync(ct))rows.Add(new(Convert.ToInt64(rd.GetValue(0).ToString()),rd.GetValue(1).ToString()!,rd.GetValue(2).ToString()!,rd.GetValue(3).ToString()!,Convert.ToDecimal(rd.GetValue(4).ToString()),Convert.ToDecimal(rd.GetValue(5).ToString()),Convert.ToDecimal(rd.GetValue(6).ToString())));
        return new StockCountReport(countNo,date,warehouseNo,warehouseName,notes,finished,rows);
    }

    /// <summary>
    /// Both filters are optional: a null warehouse or a blank query binds DBNull, making its
    /// condition true. A trimmed query matches a substring of the count number or,
    /// case-insensitively, of the note, so " 45 " finds count 1450. COUNT over the left join gives
    /// 0 for counts without lines. At most the 100 highest numbers are returned.
    /// </summary>
    public async Task<IReadOnlyList<StockCountSearchRow>> SearchStockCountsAsync(long userNo,long? warehouseNo,string? query,CancellationToken ct)
    {await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);await RequireFormPermissionAsync(cn,userNo,"gard_mahzan","query",ct);await using var c=cn.CreateCommand();c.CommandText="SELECT G.G_NO,G.G_DATE,G.T_POX,COALESCE(P.P_NAME,TO_CHAR(G.T_POX)),G.NOTE,COALESCE(G.G_FINSH,0),COUNT(D.IT_NO)\nFROM GARD G LEFT JOIN POX P ON P.P_NO=G.T_POX LEFT JOIN TAFASIL_GARD D ON D.G_NO=G.G_NO\nWHERE COALESCE(G.G_DELETE,1)=1 AND (:P IS NULL OR G.T_POX=:P) AND (:Q IS NULL OR TO_CHAR(G.G_NO) LIKE '%'||:Q||'%' OR UPPER(COALESCE(G.NOTE,' ')) LIKE '%'||UPPER(:Q)||'%')\nGROUP BY G.G_NO,G.G_DATE,G.T_POX,P.P_NAME,G.NOTE,G.G_FINSH ORDER BY G.G_NO DESC LIMIT 100";c.Parameters.Add("P",NpgsqlDbType.Bigint).Value=(object?)warehouseNo??DBNull.Value;c.Parameters.Add("Q",NpgsqlDbType.Varchar).Value=string.IsNullOrWhiteSpace(query)?DBNull.Value:query.Trim();var rows=new List<StockCountSearchRow>();await using var r=await c.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),Convert.ToDateTime(r.GetValue(1)),Convert.ToInt64(r.GetValue(2).ToString()),r.GetValue(3).ToString()!,r.IsDBNull(4)?null:r.GetValue(4).ToString(),Convert.ToInt32(r.GetValue(5).ToString())==1,Convert.ToInt32(r.GetValue(6).ToString())));return rows;
    }
}
