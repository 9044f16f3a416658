/*
 * Saves the WhatsApp gateway settings to PostgreSQL through Npgsql and returns the stored result.
 * It updates one existing WA_GATEWAY_CFG row, or inserts a new one when none matches. It then
 * upserts one WA_NOTIFICATION_RULE row per accepted event type against that row's id. All commands
 * share a single connection that is opened once and closed when the method ends.
 */
using Npgsql;
using DalviVex.Api.Contracts;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Steps run in a fixed order: open and prepare the connection, validate the input, update or
    /// insert the configuration, write the rules keyed by the resulting cfgId, then read the
    /// settings back.
    /// </summary>
    public async Task<WhatsAppSettings> SaveWhatsAppSettingsAsync(WhatsAppSettingsSaveRequest request, CancellationToken ct)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(ct);
        // The legacy settings check runs on this same open connection before any statement below
        // reads or writes the configuration table.
        await EnsureLegacyWhatsAppSettingsAsync(connection, null, ct);
        var company = request.CompanyCode?.Trim() ?? "";
        // Sender wins over SenderPhone; when both are null the number becomes "" and the check
        // below throws.
        var sender = request.Sender ?? request.SenderPhone;
        var number = sender?.Trim() ?? "";
        var name = request.UserName?.Trim() ?? "";
        var password = request.Password?.Trim() ?? "";
        // Password is not required here, because an empty password on the update path keeps the
        // stored value.
        if (company.Length == 0 || number.Length == 0 || name.Length == 0)
            throw new InvalidOperationException("كود الشركة ورقم المرسل واسم المستخدم حقول مطلوبة.");

        await using var update = connection.CreateCommand();
            // With a ConfigId, only that row can match. Without one, TARGET picks a single row:
            // rows with company, sender and username all non-blank come first, then active rows
            // (NULL counts as 1), then the highest CFG_ID. For example, complete rows 3 (inactive)
            // and 5 (active) give 5.
            update.CommandText =
            """
            WITH TARGET AS (
                SELECT CFG_ID
                  FROM WA_GATEWAY_CFG
                 WHERE (:CFG_ID IS NULL OR CFG_ID=:CFG_ID)
                 ORDER BY
                       CASE WHEN NULLIF(TRIM(CAST(COMPANY_CODE AS TEXT)),'') IS NOT NULL
                              AND NULLIF(TRIM(CAST(SENDER_MSISDN AS TEXT)),'') IS NOT NULL
                              AND NULLIF(TRIM(CAST(USERNAME AS TEXT)),'') IS NOT NULL
                            THEN 1 ELSE 0 END DESC,
                       COALESCE(IS_ACTIVE,1) DESC,
                       CFG_ID DESC
                 LIMIT 1
            )
            UPDATE WA_GATEWAY_CFG C SET
                COMPANY_CODE=:COMPANY_CODE,SENDER_MSISDN=:SENDER,USERNAME=:USERNAME,
                PASSWORD_HASH=CASE WHEN :PASSWORD='' THEN C.PASSWORD_HASH ELSE :PASSWORD END,BASE_URL=COALESCE(:BASE_URL,C.BASE_URL),
                IS_ACTIVE=:ACTIVE,MANAGEMENT_MSISDN=:MANAGEMENT,
                DEFAULT_RECIPIENT_MSISDN=:DEFAULT_RECIPIENT,
                NOTIFY_MANAGEMENT=:NOTIFY_MANAGEMENT,NOTIFY_ACTOR=:NOTIFY_ACTOR
              FROM TARGET T
             WHERE C.CFG_ID=T.CFG_ID
            RETURNING C.CFG_ID
            """;
            update.Parameters.Add("COMPANY_CODE", NpgsqlTypes.NpgsqlDbType.Varchar).Value = company;
            // A null ConfigId becomes DBNull, so the ":CFG_ID IS NULL" branch lets every row
            // compete in the ordering.
            update.Parameters.Add("CFG_ID", NpgsqlTypes.NpgsqlDbType.Bigint).Value = request.ConfigId ?? (object)DBNull.Value;
            update.Parameters.Add("SENDER", NpgsqlTypes.NpgsqlDbType.Varchar).Value = number;
            update.Parameters.Add("USERNAME", NpgsqlTypes.NpgsqlDbType.Varchar).Value = name;
            update.Parameters.Add("PASSWORD", NpgsqlTypes.NpgsqlDbType.Varchar).Value = password;
            // A null BaseUrl keeps the column's current value on update, while the insert below
            // stores '' in that case.
            update.Parameters.Add("BASE_URL", NpgsqlTypes.NpgsqlDbType.Varchar).Value = (object?)request.BaseUrl?.Trim() ?? DBNull.Value;
            // Only an explicit false gives 0; null or true gives 1. The two notify flags follow
            // the same rule.
            update.Parameters.Add("ACTIVE", NpgsqlTypes.NpgsqlDbType.Integer).Value = request.Enabled == false ? 0 : 1;
            update.Parameters.Add("MANAGEMENT", NpgsqlTypes.NpgsqlDbType.Varchar).Value = request.ManagementPhone?.Trim() ?? "";
            update.Parameters.Add("DEFAULT_RECIPIENT", NpgsqlTypes.NpgsqlDbType.Varchar).Value = request.DefaultRecipientPhone?.Trim() ?? "";
            update.Parameters.Add("NOTIFY_MANAGEMENT", NpgsqlTypes.NpgsqlDbType.Integer).Value = request.NotifyManagement == false ? 0 : 1;
            update.Parameters.Add("NOTIFY_ACTOR", NpgsqlTypes.NpgsqlDbType.Integer).Value = request.NotifyActor == false ? 0 : 1;
            // RETURNING yields the updated CFG_ID, or no row when the table is empty or the given
            // ConfigId does not exist; that case falls through to the insert.
            var oldId = await update.ExecuteScalarAsync(ct);
            long cfgId;
            if (oldId is not null and not DBNull)
            {
                cfgId = Convert.ToInt64(oldId.ToString());
            }
            else
            {
            // The new id is one more than the current maximum, so an empty table gets CFG_ID 1.
            await using var insert = connection.CreateCommand();
            insert.CommandText =
            """
            INSERT INTO WA_GATEWAY_CFG(
                CFG_ID,COMPANY_CODE,SENDER_MSISDN,USERNAME,PASSWORD_HASH,BASE_URL,
                IS_ACTIVE,MANAGEMENT_MSISDN,NOTIFY_MANAGEMENT,NOTIFY_ACTOR,DEFAULT_RECIPIENT_MSISDN)
            VALUES((SELECT COALESCE(MAX(CFG_ID),0)+1 FROM WA_GATEWAY_CFG),
                :COMPANY_CODE,:SENDER,:USERNAME,:PASSWORD,COALESCE(:BASE_URL,''),:ACTIVE,:MANAGEMENT,
                :NOTIFY_MANAGEMENT,:NOTIFY_ACTOR,:DEFAULT_RECIPIENT)
            RETURNING CFG_ID
            """;
            insert.Parameters.Add("COMPANY_CODE", NpgsqlTypes.NpgsqlDbType.Varchar).Value = company;
            insert.Parameters.Add("SENDER", NpgsqlTypes.NpgsqlDbType.Varchar).Value = number;
            insert.Parameters.Add("USERNAME", NpgsqlTypes.NpgsqlDbType.Varchar).Value = name;
            insert.Parameters.Add("PASSWORD", NpgsqlTypes.NpgsqlDbType.Varchar).Value = password;
            insert.Parameters.Add("BASE_URL", NpgsqlTypes.NpgsqlDbType.Varchar).Value = (object?)request.BaseUrl?.Trim() ?? DBNull.Value;
            insert.Parameters.Add("ACTIVE", NpgsqlTypes.NpgsqlDbType.Integer).Value = request.Enabled == false ? 0 : 1;
            insert.Parameters.Add("MANAGEMENT", NpgsqlTypes.NpgsqlDbType.Varchar).Value = request.ManagementPhone?.Trim() ?? "";
            insert.Parameters.Add("DEFAULT_RECIPIENT", NpgsqlTypes.NpgsqlDbType.Varchar).Value = request.DefaultRecipientPhone?.Trim() ?? "";
            insert.Parameters.Add("NOTIFY_MANAGEMENT", NpgsqlTypes.NpgsqlDbType.Integer).Value = request.NotifyManagement == false ? 0 : 1;
            insert.Parameters.Add("NOTIFY_ACTOR", NpgsqlTypes.NpgsqlDbType.Integer).Value = request.NotifyActor == false ? 0 : 1;
            var cfg = (await insert.ExecuteScalarAsync(ct))?.ToString();
            cfgId = Convert.ToInt64(cfg);
            }

        // Event names are matched case-insensitively, and keys outside this set are skipped
        // silently.
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "SALE_CASH","SALE_CREDIT","RETURN_CASH","RETURN_CREDIT","RECEIPT","CLOSING","WAREHOUSE_TRANSFER","ACCOUNT_STATEMENT" };
        foreach (var rule in request.ManagementRules ?? new Dictionary<string,string>())
        {
            if (!allowed.Contains(rule.Key)) continue;
            // Modes are normalised: "pdf" becomes PDF, "Text" becomes TEXT, and null or anything
            // else, such as "SMS", becomes OFF.
            var mode = rule.Value?.ToUpperInvariant() is "TEXT" or "PDF" ? rule.Value.ToUpperInvariant() : "OFF";
            await using var command = connection.CreateCommand();
            // Each rule is upserted on (CFG_ID, EVENT_TYPE), so a repeated save overwrites the
            // mode. Events missing from the request keep their stored rows.
            command.CommandText = "INSERT INTO WA_NOTIFICATION_RULE(CFG_ID,EVENT_TYPE,DELIVERY_MODE,UPDATED_AT) VALUES(:I,:E,:M,CURRENT_TIMESTAMP) ON CONFLICT(CFG_ID,EVENT_TYPE) DO UPDATE SET DELIVERY_MODE=EXCLUDED.DELIVERY_MODE,UPDATED_AT=CURRENT_TIMESTAMP";
            command.Parameters.Add("I", NpgsqlTypes.NpgsqlDbType.Numeric).Value = cfgId;
            // The key is stored upper-cased, so "sale_cash" and "SALE_CASH" write the same row.
            command.Parameters.Add("E", NpgsqlTypes.NpgsqlDbType.Varchar).Value = rule.Key.ToUpperInvariant();
            command.Parameters.Add("M", NpgsqlTypes.NpgsqlDbType.Varchar).Value = mode;
            await command.ExecuteNonQueryAsync(ct);
        }
        // The result comes from GetWhatsAppSettingsAsync, which is given no id, rather than from
        // the request values.
        return await GetWhatsAppSettingsAsync(ct);
    }
}
