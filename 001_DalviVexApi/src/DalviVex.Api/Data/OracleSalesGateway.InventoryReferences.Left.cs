/*
 * Searches one of three lookup tables chosen by the form name: TASNIF for tasnif, POX for pox and
 * ALWAHDA for any other name. An optional search term filters the rows, and at most 300 come back,
 * highest number first. Every query selects the same six leading columns, so one mapping loop
 * serves all three; tasnif and pox add two more columns that only they read.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;
using DalviVex.Api.Services;
using DalviVex.Api.Zatca;
using System.Text.Json;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<IReadOnlyList<InventoryReferenceRow>> GetInventoryReferencesAsync(
        long userNo,
        string formName,
        string? query,
        CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, formName, "query", ct);
        await using var cmd = cn.CreateCommand();

        string sql;
        // The match is exact and case-sensitive, so a name such as Tasnif falls through to the
        // ALWAHDA query.
        switch (formName)
        {
            case "tasnif":
                sql = """
SELECT A.TA_NO,A.TA_NAME,'-' AS NOTE,0 AS FACTOR,0 AS ITEMS,0 AS TYPE,
       COALESCE(A.ACT_NO,0),COALESCE(C.ACT_NAME,'-')
 FROM TASNIF A
 LEFT JOIN ACTIVITY C ON C.ACT_NO=A.ACT_NO
""";
                break;
            case "pox":
                // The CASE expressions reduce each flag to two values and treat a null as 1: TYPE
                // becomes 1 or 0, SALE_NO_SUPPLY 1 or 2, and GRANT_KAID 1 or 0.
                sql = """
SELECT A.P_NO,A.P_NAME,A.NOTE,0 AS FACTOR,0 AS ITEMS,CASE WHEN COALESCE(A.SHOW_STATE,1)=1 THEN 1 ELSE 0 END AS TYPE
 ,CASE WHEN COALESCE(A.SALE_NO_SUPPLY,1)=1 THEN 1 ELSE 2 END,CASE WHEN COALESCE(A.GRANT_KAID,1)=1 THEN 1 ELSE 0 END
 FROM POX A
""";
                break;
            default:
                sql = """
SELECT A.AL_NO,A.AL_NAME,'-' AS NOTE,COALESCE(A.TOTALS,1) AS FACTOR,0 AS ITEMS,0 AS TYPE FROM ALWAHDA A
""";
                break;
        }

        if (!string.IsNullOrWhiteSpace(query))
        {
            // QN matches the number exactly as text, and Q is a case-insensitive contains pattern,
            // so a query of 12 yields QN 12 and Q %12%. A blank query adds no WHERE at all.
            cmd.Parameters.Add("QN", NpgsqlDbType.Varchar).Value = query.Trim();
            sql += formName switch
            {
                "tasnif" => " WHERE (TO_CHAR(A.TA_NO)=:QN OR COALESCE(A.TA_NAME,'-') ILIKE :Q)",
                "pox" => " WHERE (TO_CHAR(A.P_NO)=:QN OR COALESCE(A.P_NAME,'-') ILIKE :Q OR COALESCE(A.NOTE,'-') ILIKE :Q)",
                _ => " WHERE (TO_CHAR(A.AL_NO)=:QN OR COALESCE(A.AL_NAME,'-') ILIKE :Q)"
            };
            cmd.Parameters.Add("Q", NpgsqlDbType.Varchar).Value = $"%{query.Trim()}%";
        }
        // ORDER BY 1 sorts on the first selected column, the record number.
        sql += " ORDER BY 1 DESC LIMIT 300";
        cmd.CommandText = sql;

        var rows = new List<InventoryReferenceRow>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // Columns 6 and 7 are read only for tasnif and pox, because the ALWAHDA query has six
        // columns; other forms get nulls there.
        while (await reader.ReadAsync(ct))
            rows.Add(new InventoryReferenceRow(
                Convert.ToInt64(reader.GetValue(0).ToString()),
                Convert.ToString(reader.GetValue(1)) ?? "-",
                Convert.ToString(reader.GetValue(2)) ?? "-",
                Convert.ToDecimal(reader.GetValue(3).ToString()),
                Convert.ToInt64(reader.GetValue(4).ToString()),
                Convert.ToInt32(reader.GetValue(5).ToString()),
                formName == "tasnif" ? Convert.ToInt64(reader.GetValue(6).ToString()) : null,
                formName == "tasnif" ? Convert.ToString(reader.GetValue(7)) : null,
                formName == "pox" ? Convert.ToInt32(reader.GetValue(6).ToString()) : null,
                formName == "pox" ? Convert.ToInt32(reader.GetValue(7).ToString()) : null));
        return rows;
    }
}
