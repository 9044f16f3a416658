/*
 * Builds an agent closing dashboard from the database. It also defines a helper that adds missing
 * permission columns to TYPE_REPORT. The dashboard method first confirms that the requesting user
 * exists and returns null if not. It then loads every user, decides whose figures to show, and
 * reads one summary row and up to twelve history rows for that user number. All commands run one
 * after another on a single connection, and each reader is disposed before the next command
 * starts.
 */
using System.Data;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using Npgsql;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Adds the three numeric flag columns to TYPE_REPORT only when a count query finds them
    /// absent. It then adds BUSINESS_ACTIVITY separately, using IF NOT EXISTS.
    /// </summary>
    private static async Task EnsureUserPermissionColumnsAsync(
        NpgsqlConnection cn,
        CancellationToken ct)
    {
        var extraPermissionFields = new[] { "SHOW_SAVE_MESSAGE", "AUTO_NEW_INVOICE", "SHOW_SALE_MODE" };
        foreach (var permissionField in extraPermissionFields)
        {
            await using var check = cn.CreateCommand();
            check.CommandText =
                "SELECT COUNT(*) FROM USER_TAB_COLUMNS WHERE TABLE_NAME='TYPE_REPORT' AND COLUMN_NAME=:N";
            check.Parameters.Add("N", NpgsqlTypes.NpgsqlDbType.Varchar).Value = permissionField;
            // A null scalar becomes a null string, and Convert.ToInt32 turns that into 0, so the
            // column is treated as missing.
            var exists = Convert.ToInt32((await check.ExecuteScalarAsync(ct))?.ToString()) > 0;
            if (exists)
                continue;

            await using var alter = cn.CreateCommand();
            alter.CommandText =
                $"ALTER TABLE TYPE_REPORT ADD COLUMN {permissionField} NUMERIC(1) DEFAULT {(permissionField == "AUTO_NEW_INVOICE" ? 0 : 1)}";
            try
            {
                await alter.ExecuteNonQueryAsync(ct);
            }
            catch (PostgresException ex) when (ex.SqlState == "42701") { }
        }

        await using var altercmd = cn.CreateCommand();
        altercmd.CommandText =
            "ALTER TABLE TYPE_REPORT ADD COLUMN IF NOT EXISTS BUSINESS_ACTIVITY VARCHAR(20) DEFAULT 'retail'";
        await altercmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns null when userNo matches no PRIV_USERTYPE row. Otherwise it returns the resolved
    /// user, the full user list, an optional summary and recent history.
    /// </summary>
    public async Task<AgentClosingDashboard?> GetAgentClosingDashboardAsync(
        long userNo,
        long? selectedUserNo,
        CancellationToken cancellationToken)
    {
        await using var db = await Ctx.OpenAsync(cancellationToken);
        await using var cn = db.Connection;

        var userExists = false;
        await using (var userValidationCommand = cn.CreateCommand())
        {
            userValidationCommand.CommandText = NormalizeSql(
                "SELECT COUNT(*) FROM PRIV_USERTYPE WHERE USERTYPE_ID = :USER_ID");
            userValidationCommand.Parameters.Add("USER_ID", NpgsqlTypes.NpgsqlDbType.Bigint).Value = userNo;
            // A null scalar converts to 0, which counts as "user not found".
            userExists = Convert.ToInt64(await userValidationCommand.ExecuteScalarAsync(cancellationToken)) > 0;
        }

        if (!userExists)
            return null;

        // Users come back ordered by USERTYPE_ID. A blank name falls back to the id as text in
        // SQL, and a null name falls back to "USER #id" in code.
        var users = new List<AgentClosingUser>();
        await using (var userCommand = cn.CreateCommand())
        {
            userCommand.CommandText = NormalizeSql(
                """
                SELECT
                    U.USERTYPE_ID,
                    NVL(NULLIF(TRIM(U.USERTYPE_NAME), ''), TO_CHAR(U.USERTYPE_ID)) AS USER_NAME
                FROM PRIV_USERTYPE U
                ORDER BY U.USERTYPE_ID
                """);

            await using var reader = await userCommand.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                users.Add(new AgentClosingUser(
                    reader.GetInt64(0),
                    reader.IsDBNull(1) ? $"USER #{reader.GetInt64(0)}" : reader.GetString(1)));
            }
        }

        // Example: selectedUserNo 7 is absent and userNo 3 is present, so user 3 is chosen. If the
        // list is empty, a synthetic user is built. The summary and history queries still filter
        // on effectiveUserNo (7 here), not on the chosen user's number.
        var effectiveUserNo = selectedUserNo ?? userNo;
        var selectedUser = users.FirstOrDefault(x => x.UserNo == effectiveUserNo)
                           ?? users.FirstOrDefault(x => x.UserNo == userNo)
                           ?? users.FirstOrDefault()
                           ?? new AgentClosingUser(userNo, $"USER #{userNo}");

        // Stays null when the view has no row for this user number.
        AgentClosingSummary? summary = null;
        await using (var summaryCommand = cn.CreateCommand())
        {
            summaryCommand.CommandText = NormalizeSql(
                """
                SELECT
                    FIRST_RECEIPT_NO,
                    LAST_RECEIPT_NO,
                    TOTAL_BILLS,
                    TOTAL_VALUE,
                    VAT_VALUE,
                    TOTAL_RETURNS,
                    TOTAL,
                    FIRST_TIME,
                    LAST_TIME
                FROM V_AGENT_CLOSING_SUMMARY
                WHERE USERTYPE_ID = :USER_ID
                FETCH FIRST 1 ROWS ONLY
                """);
            summaryCommand.Parameters.Add("USER_ID", NpgsqlTypes.NpgsqlDbType.Bigint).Value = effectiveUserNo;

            await using var reader = await summaryCommand.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                // Null counts and amounts become 0. Null receipt numbers and times stay null, so
                // callers can tell "none" apart from zero.
                summary = new AgentClosingSummary(
                    reader.IsDBNull(0) ? null : reader.GetInt64(0),
                    reader.IsDBNull(1) ? null : reader.GetInt64(1),
                    reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                    reader.IsDBNull(3) ? 0 : reader.GetDecimal(3),
                    reader.IsDBNull(4) ? 0 : reader.GetDecimal(4),
                    reader.IsDBNull(5) ? 0 : reader.GetDecimal(5),
                    reader.IsDBNull(6) ? 0 : reader.GetDecimal(6),
                    reader.IsDBNull(7) ? null : reader.GetDateTime(7),
                    reader.IsDBNull(8) ? null : reader.GetDateTime(8));
            }
        }

        // Holds at most 12 closings, newest CLOSING_ID first.
        var history = new List<AgentClosingHistoryItem>();
        await using (var historyCommand = cn.CreateCommand())
        {
            historyCommand.CommandText = NormalizeSql(
                """
                SELECT
                    CLOSING_ID,
                    RECEIPT_FROM,
                    RECEIPT_TO,
                    TOTAL_BILLS,
                    TOTAL_VALUE,
                    VAT_VALUE,
                    TOTAL_RETURNS,
                    TOTAL,
                    FIRST_TIME,
                    LAST_TIME,
                    CLOSING_DATE
                FROM V_AGENT_CLOSING_HISTORY
                WHERE USERTYPE_ID = :USER_ID
                ORDER BY CLOSING_ID DESC
                FETCH FIRST 12 ROWS ONLY
                """);
            historyCommand.Parameters.Add("USER_ID", NpgsqlTypes.NpgsqlDbType.Bigint).Value = effectiveUserNo;

            await using var reader = await historyCommand.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Uses the same null handling as the summary, with an extra nullable CLOSING_DATE
                // at the end.
                history.Add(new AgentClosingHistoryItem(
                    reader.GetInt64(0),
                    reader.IsDBNull(1) ? null : reader.GetInt64(1),
                    reader.IsDBNull(2) ? null : reader.GetInt64(2),
                    reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                    reader.IsDBNull(4) ? 0 : reader.GetDecimal(4),
                    reader.IsDBNull(5) ? 0 : reader.GetDecimal(5),
                    reader.IsDBNull(6) ? 0 : reader.GetDecimal(6),
                    reader.IsDBNull(7) ? 0 : reader.GetDecimal(7),
                    reader.IsDBNull(8) ? null : reader.GetDateTime(8),
                    reader.IsDBNull(9) ? null : reader.GetDateTime(9),
                    reader.IsDBNull(10) ? null : reader.GetDateTime(10)));
            }
        }

        // The history list may be empty and the summary may be null, but the user list and
        // selected user are always present here.
        return new AgentClosingDashboard(selectedUser, users, summary, history);
    }
}
