/*
 * Lists one agent's BILL_S movement rows within a day range, together with activity and customer
 * names. The caller must pass the seller_period form check first. A caller whose STATE_JARD is not
 * 1 may only ask for their own rows; any other request throws UnauthorizedAccessException before
 * the report query runs.
 */
using System.Data;
using Npgsql;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<IReadOnlyList<AgentMovementRow>> GetAgentMovementsAsync(long userNo, DateTime from, DateTime to, long? activityNo, long? selectedUserNo, CancellationToken ct)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        await RequireFormPermissionAsync(conn, userNo, "seller_period", "query", ct);
        // Both ends of the day range are inclusive because DT, from and to are all truncated to
        // whole days. A null ACT drops the activity filter.
        const string sql = @"SELECT BS.IDNO,BS.DT,BS.ACT_NO,COALESCE(A.NAME,''),BS.CUST_NO,COALESCE(CK.NAME,''),
BS.S_TYPE,BS.S_NO,BS.PR_NO,BS.U_NO,BS.QUANT,BS.O_PRICE,BS.TOT
FROM BILL_S BS
LEFT JOIN ACTIVITY A ON A.ACT_NO=BS.ACT_NO
LEFT JOIN CUSTOMERS CK ON CK.ACC_NO=BS.CUST_NO
WHERE BS.US_NO=:US AND TRUNC(BS.DT) BETWEEN TRUNC(:F) AND TRUNC(:T)
AND (:ACT IS NULL OR BS.ACT_NO=:ACT)
ORDER BY BS.DT";
        var requestedUserNo = selectedUserNo ?? userNo;
        await using (var accessCmd = conn.CreateCommand())
        {
            accessCmd.CommandText = "SELECT COALESCE(STATE_JARD,0) FROM USERS WHERE US_NO=:U";
            accessCmd.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = userNo;
            // Convert.ToInt32 of a null string gives 0, so a caller with no USERS row has no agent
            // access.
            var hasAgentAccess = Convert.ToInt32((await accessCmd.ExecuteScalarAsync(ct))?.ToString()) == 1;
            if (!hasAgentAccess && requestedUserNo != userNo)
                throw new UnauthorizedAccessException("AGENT_PERIOD_PERMISSION_DENIED");
        }
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.Add("US", NpgsqlTypes.NpgsqlDbType.Bigint).Value = requestedUserNo;
        cmd.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Date).Value = from.Date;
        cmd.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Date).Value = to.Date;
        cmd.Parameters.Add("ACT", NpgsqlTypes.NpgsqlDbType.Bigint).Value = (object?)activityNo ?? DBNull.Value;
        var rows = new List<AgentMovementRow>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // S_TYPE 8 gets one direction label and every other value gets the other. For whole
            // numbers, the range test matches only 8.
            var state = Convert.ToInt64(reader.GetValue(6).ToString());
            rows.Add(new AgentMovementRow(Convert.ToInt64(reader.GetValue(0).ToString()), Convert.ToInt64(reader.GetValue(9).ToString()), reader.GetDateTime(1),
                state >= 8 && state < 9 ? "خروج" : "دخول", reader.GetValue(6).ToString()!,
                reader.GetValue(7).ToString()!, reader.GetValue(8).ToString()!, reader.GetValue(10).ToString()!, reader.GetValue(11).ToString()!,
                ReportMoney(reader, 12), ReportMoney(reader, 13), ReportMoney(reader, 14),
                Convert.ToInt64(reader.GetValue(2).ToString()), reader.GetString(3),
                Convert.ToInt64(reader.GetValue(4).ToString()), reader.GetString(5)));
        }
        return rows;
    }
}
