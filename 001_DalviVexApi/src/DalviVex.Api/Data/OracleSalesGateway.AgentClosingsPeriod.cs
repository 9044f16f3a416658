/*
 * Returns a user's closing records across a range of days. It opens a connection and awaits a
 * form-permission check for the period query. Any user may read their own records, but reading
 * another user's needs the caller's STATE_JARD flag to be 1. Each matching HARAKA row becomes an
 * AgentClosingPeriodRow with a computed total.
 */
using System.Data;
using Npgsql;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<IReadOnlyList<AgentClosingPeriodRow>> GetAgentClosingsPeriodAsync(
        long userNo,
        DateTime from,
        DateTime to,
        long? selectedUserNo,
        CancellationToken ct)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        await RequireFormPermissionAsync(conn, userNo, "seller_period", "query", ct);

        // With no user chosen, the caller's own records are read, so the flag check cannot block
        // the query.
        var requestedUserNo = selectedUserNo ?? userNo;
        await using (var accessCmd = conn.CreateCommand())
        {
            accessCmd.CommandText = "SELECT COALESCE(STATE_JARD,0) FROM USERS WHERE US_NO=:U";
            accessCmd.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = userNo;
            // A missing user row gives a null scalar, which converts to 0 and so denies access to
            // other users.
            var hasAgentAccess = Convert.ToInt32((await accessCmd.ExecuteScalarAsync(ct))?.ToString()) == 1;
            if (!hasAgentAccess && requestedUserNo != userNo)
                throw new UnauthorizedAccessException("AGENT_PERIOD_PERMISSION_DENIED");
        }

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT H.IDNO,COALESCE(H.IDNO_USER,H.IDNO),H.DT,
COALESCE(H.SALE_CASH,0)-COALESCE(H.RETURN_SALE_CASH,0),COALESCE(H.HAJZ_CASH,0),COALESCE(H.SANAD_IN,0),
COALESCE(H.SALE_CREDIT,0)-COALESCE(H.RETURN_SALE_CREDIT,0)
FROM HARAKA H WHERE H.US_NO=:U AND TRUNC(H.DT) BETWEEN TRUNC(:F) AND TRUNC(:T)
ORDER BY COALESCE(H.IDNO_USER,H.IDNO)";
        cmd.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = requestedUserNo;
        // Both sides are truncated to the day, so whole days at both ends are included; 1 to 3
        // March covers three days.
        cmd.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = from.Date;
        cmd.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = to.Date;
        var rows = new List<AgentClosingPeriodRow>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var cash = ReportMoney(reader, 3); var cheques = ReportMoney(reader, 4); var sanadIn = ReportMoney(reader, 5);
            rows.Add(new AgentClosingPeriodRow(Convert.ToInt64(reader.GetValue(0).ToString()),
                Convert.ToInt64(reader.GetValue(1).ToString()),
                reader.GetDateTime(2), cash, cheques, sanadIn, ReportMoney(reader, 6), cash + cheques + sanadIn));
        }
        return rows;
    }
}
