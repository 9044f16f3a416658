/*
 * Searches items for an admin screen and returns one row per item, each with its barcode units. It
 * opens one connection, runs the image-schema step and a "query" permission check, then reads the
 * user's activity and manager flag. The business activity in TYPE_REPORT decides whether only
 * shisha items or only non-shisha items are searched. Up to eight search words are turned into
 * parameterised LIKE filters, and the joined item-barcode rows are grouped by item number.
 */
using System.Data;
using DalviVex.Api.Contracts;
using Npgsql;
using NpgsqlTypes;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<IReadOnlyList<ItemAdminRow>> SearchAdminItemsAsync(long userNo, string? query, CancellationToken ct)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct); await EnsureItemImageSchemaAsync(conn, ct);
        // The permission check runs before any item data is read on this connection.
        await RequireItemPermissionAsync(conn, userNo, "query", ct); await using var ucmd = conn.CreateCommand();
        ucmd.CommandText = "SELECT COALESCE(ACT_NO,1),COALESCE(MANAGER,0) FROM USERS WHERE US_NO=:U";
        ucmd.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
        // A missing user row throws ACTIVE_USER_NOT_FOUND. A NULL ACT_NO becomes 1, and the
        // manager flag is true only when MANAGER is exactly 1. Values pass through ToString so
        // that any numeric provider type converts.
        long act; bool manager; await using (var ur = await ucmd.ExecuteReaderAsync(CommandBehavior.SingleRow, ct)) { if (!await ur.ReadAsync(ct)) throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND"); act = Convert.ToInt64(ur.GetValue(0).ToString()); manager = Convert.ToInt32(ur.GetValue(1).ToString())==1; }
        await using var bcmd = conn.CreateCommand();
        bcmd.CommandText = "SELECT COALESCE(BUSINESS_ACTIVITY,'retail') FROM TYPE_REPORT LIMIT 1";
        // Only "shisha" in any letter case selects the shisha scope; a NULL value or an empty
        // TYPE_REPORT gives false.
        bool isShisha = string.Equals((await bcmd.ExecuteScalarAsync(ct))?.ToString(), "shisha", StringComparison.OrdinalIgnoreCase);
        // Keyed by IT_NO. The head holds the first 17 columns of the first row read for that item.
        var grouped = new Dictionary<long,(object[] head,List<ItemUnitRow> units,decimal current)>();
        // The query is split on spaces, empty pieces are dropped and at most 8 words are kept;
        // "cola  330" gives ["cola","330"]. A null or blank query adds no word filter.
        await using var cmd = conn.CreateCommand(); var terms = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(8).ToArray(); var clauses = new List<string>();
        // Each word must match at least one of these fields, and all words must match. A word is
        // uppercased and wrapped in %, so "cola" becomes "%COLA%".
        for (var i=0;i<terms.Length;i++) { clauses.Add($"(UPPER(COALESCE(I.IT_NAME,'')) LIKE :IQ{i} OR UPPER(COALESCE(I.IT_NAME_EN,'')) LIKE :IQ{i} OR UPPER(COALESCE(I.CODE_NO,'')) LIKE :IQ{i} OR TO_CHAR(I.IT_NO) LIKE :IQ{i} OR EXISTS (SELECT 1 FROM BAR_ITEMS QB WHERE QB.IT_NO=I.IT_NO AND UPPER(COALESCE(QB.BAR_NO,'')) LIKE :IQ{i}) OR UPPER(COALESCE(T.TA_NAME,'')) LIKE :IQ{i})"); cmd.Parameters.Add($"IQ{i}", NpgsqlDbType.Varchar).Value="%"+terms[i].ToUpperInvariant()+"%"; }
        var scope = isShisha ? " AND COALESCE(I.BUSINESS_ACTIVITY,'')='shisha'"
            : " AND COALESCE(I.BUSINESS_ACTIVITY,'')<>'shisha'";
        // Rows sort by newest item first, then the default barcode, then serial. LIMIT 300 counts
        // joined rows, not items.
        cmd.CommandText = "SELECT I.IT_NO,COALESCE(I.IT_NAME,''),COALESCE(I.IT_NAME_EN,''),COALESCE(I.CODE_NO,''),COALESCE(I.ACT_NO,1),COALESCE(A.ACT_NAME,''),I.TA_NO,COALESCE(T.TA_NAME,''),COALESCE(TO_NUMBER(I.SAMPLE),1),COALESCE(I.T_COST,0),COALESCE(I.HIEGH,0),COALESCE(I.LOW,0),COALESCE(I.TXT,ROUND(COALESCE(I.LOW,0)*(100+COALESCE(I.TEXPERCENT,0))/100,2)),COALESCE(I.TEXPERCENT,0),COALESCE(I.STATEADDED,1),COALESCE(I.DISABLE_EDIT,0),CASE WHEN I.ITEM_IMAGE IS NULL THEN 0 ELSE 1 END,COALESCE(B.BAR_NO,''),COALESCE(TO_NUMBER(B.UNITS),1),COALESCE(U.AL_NAME,''),COALESCE(B.TOTAL,1),COALESCE(B.PRICE_1,0),COALESCE(B.PRICE_LOW,COALESCE(B.PRICE_1,0)),ROUND(COALESCE(B.PRICE_1,0)*COALESCE(B.TOTAL,1)*(100+COALESCE(I.TEXPERCENT,0))/100,2),ROUND(COALESCE(B.PRICE_LOW,COALESCE(B.PRICE_1,0))*COALESCE(B.TOTAL,1)*(100+COALESCE(I.TEXPERCENT,0))/100,2),B.SERIAL_NO,COALESCE(B.DEF_STATE,0),COALESCE(I.TOBACCO_FEE,0) FROM ITEMS I LEFT JOIN ACTIVITIES A ON A.ACT_NO=I.ACT_NO LEFT JOIN TASNIF T ON T.TA_NO=I.TA_NO LEFT JOIN BAR_ITEMS B ON B.IT_NO=I.IT_NO LEFT JOIN ALWAHDA U ON TO_CHAR(U.AL_NO)=B.UNITS WHERE 1=1"+scope+(clauses.Count==0?"":" AND "+string.Join(" AND ",clauses))+" ORDER BY I.IT_NO DESC,COALESCE(B.DEF_STATE,0) DESC,B.SERIAL_NO LIMIT 300";
        cmd.Parameters.Add("M", NpgsqlDbType.Integer).Value = manager?1:0; cmd.Parameters.Add("ACT", NpgsqlDbType.Bigint).Value=act; await using var r = await cmd.ExecuteReaderAsync(ct);
        // Only an item's first row sets its head and column 27; later rows only add units, and a
        // unit is the default one when DEF_STATE is 1.
        while (await r.ReadAsync(ct)) { var id=Convert.ToInt64(r.GetValue(0).ToString()); if(!grouped.TryGetValue(id,out var g)){g=(Enumerable.Range(0,17).Select(i=>r.IsDBNull(i)?(object)DBNull.Value:r.GetValue(i)).ToArray(),new(),Convert.ToDecimal(r.GetValue(27)));grouped[id]=g;} if(!r.IsDBNull(17)) g.units.Add(new ItemUnitRow(r.GetValue(17).ToString()!,Convert.ToInt64(r.GetValue(18).ToString()),r.GetValue(19).ToString()!,Convert.ToDecimal(r.GetValue(20).ToString()),Convert.ToDecimal(r.GetValue(21).ToString()),Convert.ToDecimal(r.GetValue(22).ToString()),Convert.ToDecimal(r.GetValue(23).ToString()),Convert.ToDecimal(r.GetValue(24).ToString()),r.IsDBNull(25)?null:Convert.ToInt64(r.GetValue(25).ToString()),Convert.ToInt32(r.GetValue(26).ToString())==1)); }
        // A NULL TA_NO (head[6]) stays null, and each flag is true only when its value is 1.
        return grouped.Values.Select(v=>new ItemAdminRow(Convert.ToInt64(v.head[0]),v.head[1]?.ToString()??"",v.head[2]?.ToString()??"",v.head[3]?.ToString()??"",Convert.ToInt64(v.head[4]),v.head[5]?.ToString()??"",v.head[6] is null or DBNull?null:Convert.ToInt64(v.head[6]),v.head[7]?.ToString()??"",Convert.ToInt64(v.head[8]),Convert.ToDecimal(v.head[9]),Convert.ToDecimal(v.head[11]),Convert.ToDecimal(v.head[10]),Convert.ToDecimal(v.head[12]),Convert.ToDecimal(v.head[13]),Convert.ToInt32(v.head[14])==1,Convert.ToInt32(v.head[15])==1,Convert.ToInt32(v.head[16])==1,v.units,v.current)).ToList();
    }
}
