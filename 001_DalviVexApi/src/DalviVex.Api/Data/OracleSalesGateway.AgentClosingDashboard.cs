/*
 * Builds an agent closing dashboard over one open PostgreSQL connection. It reads the caller's
 * name and manager flag, lists the users the caller may view, and picks which user to show. It
 * then loads that user's closing summary and their latest 30 closing history rows. Non-managers
 * only ever see themselves, while managers may pick any active user.
 */
using System.Data;
using DalviVex.Api.Contracts;
using Npgsql;
using NpgsqlTypes;
using System.Linq;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<AgentClosingDashboard> GetAgentClosingDashboardAsync(long userNo, long? selectedUserNo = null, CancellationToken cancellationToken = default)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);
        string name;
        bool manager;
        await using (var userCmd = conn.CreateCommand())
        {
            // The caller counts as a manager when MANAGER or STATE_JARD is 1. A locked or deleted
            // caller returns no row, so the method throws ACTIVE_USER_NOT_FOUND.
            userCmd.CommandText = "SELECT COALESCE(U_NAME,US_NAME),CASE WHEN COALESCE(MANAGER,0)=1 OR COALESCE(STATE_JARD,0)=1 THEN 1 ELSE 0 END FROM USERS WHERE US_NO=:U AND COALESCE(US_LOCK,0)=0 AND COALESCE(US_DELETE,0)=0";
            userCmd.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
            await using (var userReader = await userCmd.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken))
            {
                if (!await userReader.ReadAsync(cancellationToken)) throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
                // A null display name falls back to the user number as text.
                name = userReader.IsDBNull(0) ? userNo.ToString() : userReader.GetString(0);
                manager = Convert.ToInt64(userReader.GetValue(1).ToString()) == 1;
            }
        }
        var users = new List<AgentClosingUser>();
        if (manager)
        {
            await using var usersCmd = conn.CreateCommand();
            // Managers get every active user, ordered by name and then by number. A null name
            // again falls back to the number text.
            usersCmd.CommandText = """
SELECT US_NO,COALESCE(U_NAME,US_NAME) FROM USERS WHERE COALESCE(US_LOCK,0)=0 AND COALESCE(US_DELETE,0)=0 ORDER BY COALESCE(U_NAME,US_NAME),US_NO
""";
            await using var usersReader = await usersCmd.ExecuteReaderAsync(cancellationToken);
            while (await usersReader.ReadAsync(cancellationToken)) users.Add(new AgentClosingUser(Convert.ToInt64(usersReader.GetValue(0).ToString()), usersReader.IsDBNull(1) ? usersReader.GetValue(0).ToString()! : usersReader.GetString(1)));
        }
        else users.Add(new AgentClosingUser(userNo, name));
        // For non-managers selectedUserNo is ignored. If a manager with number 5 asks for 9 and 9
        // is not an active user, the lookup below fails and the view falls back to 5.
        var targetUserNo = manager && selectedUserNo.HasValue ? selectedUserNo.Value : userNo;
        var selected = users.FirstOrDefault(x => x.UserNo == targetUserNo);
        if (selected is null)
        {
            targetUserNo = userNo;
            // If even the caller is missing from the list, a user is built from the number and the
            // name read earlier.
            selected = users.FirstOrDefault(x => x.UserNo == targetUserNo) ?? new AgentClosingUser(userNo, name);
        }
        var summary = await LoadClosingSummaryAsync(conn, null, targetUserNo, cancellationToken);
        // Closing is allowed only for one's own view or for a manager, and only when something is
        // pending. For example, a manager viewing another user with ToRecord 0 and ToReceipt 3
        // gets CanClose true.
        summary = summary with { CanClose = (targetUserNo == userNo || manager) && (summary.ToRecord > 0 || summary.ToReceipt > 0) };
        var history = new List<AgentClosingHistoryItem>();
        await using var historyCmd = conn.CreateCommand();
        // The reservation column uses HAJZ_CASH when it is nonzero. Otherwise it sums the user's
        // type 9 invoices numbered from FSALE to LSALE, counting amount plus tax per invoice. When
        // that is zero, it uses the detail cost times quantity plus tax percent, rounded to 2
        // places.
        historyCmd.CommandText = """
  SELECT H.IDNO,COALESCE(H.DT,LOCALTIMESTAMP),COALESCE(H.FSALE,0),COALESCE(H.LSALE,0),COALESCE(H.FSANAD,0),COALESCE(H.LSANAD,0),
         COALESCE(H.SALE_CASH,0)+COALESCE(H.SALE_CREDIT,0),COALESCE(H.RETURN_SALE_CASH,0)+COALESCE(H.RETURN_SALE_CREDIT,0),
         CASE WHEN COALESCE(H.HAJZ_CASH,0)<>0 THEN H.HAJZ_CASH ELSE
           COALESCE((SELECT SUM(COALESCE(NULLIF(COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0),0),
                     COALESCE((SELECT ROUND(SUM(COALESCE(D.COST_BEFOR,0)*COALESCE(D.TOTAL,0)*(1+COALESCE(D.TEXPERCENT,0)/100)),2)
                            FROM TAFASIL_SALE D WHERE D.FS_NO=F.FS_NO),0)))
                  FROM FWATIR_SALE F
                 WHERE COALESCE(F.US_NO,F.USER_NO)=H.US_NO AND F.TYPE_OP=9 AND COALESCE(F.F_DELETE,1)=1
                   AND F.FS_NO BETWEEN H.FSALE AND H.LSALE),0) END,
         COALESCE(H.SANAD_IN,0)
    FROM HARAKA H WHERE H.US_NO=:U ORDER BY H.IDNO DESC
 LIMIT 30
""";
        historyCmd.Parameters.Add("U", NpgsqlDbType.Bigint).Value = targetUserNo;
        await using var historyReader = await historyCmd.ExecuteReaderAsync(cancellationToken);
        while (await historyReader.ReadAsync(cancellationToken))
        {
            // Column 6 is cash plus credit sales and column 7 is cash plus credit returns. The
            // last item field is their difference, so 500 sales and 120 returns give 380.
            var netCash = Convert.ToDecimal(historyReader.GetValue(6).ToString());
            var returnCash = Convert.ToDecimal(historyReader.GetValue(7).ToString());
            history.Add(new AgentClosingHistoryItem(Convert.ToInt64(historyReader.GetValue(0).ToString()), Convert.ToDateTime(historyReader.GetValue(1)), Convert.ToInt64(historyReader.GetValue(2).ToString()), Convert.ToInt64(historyReader.GetValue(3).ToString()), Convert.ToInt64(historyReader.GetValue(4).ToString()), Convert.ToInt64(historyReader.GetValue(5).ToString()), netCash, returnCash, Convert.ToDecimal(historyReader.GetValue(8).ToString()), Convert.ToDecimal(historyReader.GetValue(9).ToString()), netCash - returnCash));
        }
        return new AgentClosingDashboard(targetUserNo, selected.Name, manager, users, summary, history);
    }
}
