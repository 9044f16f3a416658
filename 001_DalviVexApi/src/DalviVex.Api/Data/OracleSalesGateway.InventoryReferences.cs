/*
 * Returns reference rows for one of three inventory forms whose name or number contains the search
 * text. The form permission check for the "query" action runs before any data is read, and then
 * the user's activity and manager flag are read from USERS. A fixed query is then chosen per form
 * and every row is mapped into an InventoryReferenceRow. Only the tasnif query limits rows by the
 * user's activity, and managers skip that limit.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<IReadOnlyList<InventoryReferenceRow>> GetInventoryReferencesAsync(
        long userNo,
        string formName,
        string query,
        CancellationToken ct)
    {
        // Lowercasing lets "TASNIF" match the "tasnif" branch below.
        formName = formName.ToLowerInvariant();
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        await RequireFormPermissionAsync(conn, userNo, formName, "query", ct);
        // With no USERS row these stay 0 and false, so tasnif then only returns rows whose ACT_NO
        // is 0.
        long actNo = 0;
        bool manager = false;
        await using (var u = conn.CreateCommand())
        {
            // A null ACT_NO counts as activity 1 and a null MANAGER as non-manager.
            u.CommandText = "SELECT COALESCE(ACT_NO,1),COALESCE(MANAGER,0) FROM USERS WHERE US_NO=:U";
            u.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
            await using var r = await u.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
            if (await r.ReadAsync(ct))
            {
                actNo = Convert.ToInt64(r.GetValue(0).ToString());
                manager = Convert.ToInt32(r.GetValue(1).ToString()) == 1;
            }
        }

        await using var cmd = conn.CreateCommand();
        // Uppercasing matches the UPPER() in the queries, so " ab " becomes "%AB%"; a null query
        // becomes "%%" and matches every row.
        cmd.Parameters.Add("Q", NpgsqlDbType.Varchar).Value = $"%{query?.Trim().ToUpperInvariant()}%";

        // Every branch returns the same ten columns in the same order, with constants filling the
        // fields a form lacks, so one mapping serves all three.
        cmd.CommandText = formName switch
        {
            "tasnif" =>
                """
                SELECT T.TA_NO,COALESCE(T.TA_NAME,''),NULL,T.ACT_NO,COALESCE(A.ACT_NAME,''),COALESCE(T.T_TYPE,0),1,0,0,1
                FROM TASNIF T LEFT JOIN ACTIVITIES A ON A.ACT_NO=T.ACT_NO
                WHERE (UPPER(COALESCE(T.TA_NAME,'')) LIKE :Q OR TO_CHAR(T.TA_NO) LIKE :Q) AND (:M=1 OR T.ACT_NO=:ACT)
                ORDER BY T.TA_NAME
                """,
            "pox" =>
                "SELECT P_NO,COALESCE(P_NAME,''),COALESCE(NOTE,''),NULL,'',0,COALESCE(SHOW_STATE,1),COALESCE(SALE_NO_SUPPLY,0),COALESCE(GRANT_KAID,0),1 FROM POX WHERE UPPER(COALESCE(P_NAME,'')) LIKE :Q OR TO_CHAR(P_NO) LIKE :Q ORDER BY P_NAME",
            "units" =>
                "SELECT AL_NO,COALESCE(AL_NAME,''),NULL,NULL,'',0,1,0,0,COALESCE(TOTALS,1) FROM ALWAHDA WHERE UPPER(COALESCE(AL_NAME,'')) LIKE :Q OR TO_CHAR(AL_NO) LIKE :Q ORDER BY AL_NO",
            _ => throw new InvalidOperationException("UNSUPPORTED_INVENTORY_FORM")
        };
        // Only the tasnif text uses :M and :ACT.
        if (formName == "tasnif")
        {
            cmd.Parameters.Add("M", NpgsqlDbType.Integer).Value = manager ? 1 : 0;
            cmd.Parameters.Add("ACT", NpgsqlDbType.Bigint).Value = actNo;
        }
        var list = new List<InventoryReferenceRow>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Columns 2 and 3 may be null; the three flag columns are true only when they equal 1.
            list.Add(new InventoryReferenceRow(
                Convert.ToInt64(reader.GetValue(0).ToString()), reader.GetValue(1).ToString(), reader.IsDBNull(2) ? null : reader.GetValue(2).ToString(),
                reader.IsDBNull(3) ? null : Convert.ToInt64(reader.GetValue(3).ToString()), reader.GetValue(4).ToString(),
                Convert.ToInt32(reader.GetValue(5).ToString()), Convert.ToInt32(reader.GetValue(6).ToString()) == 1,
                Convert.ToInt32(reader.GetValue(7).ToString()) == 1, Convert.ToInt32(reader.GetValue(8).ToString()) == 1,
                Convert.ToDecimal(reader.GetValue(9).ToString())));
        }
        return list;
    }
}
