/*
 * Adds WhatsApp-related columns, indexes and tables to PostgreSQL once, when the host starts,
 * using IF NOT EXISTS so running it again changes nothing. ExecuteAsync runs two independent
 * command batches one after the other, each on its own connection. If a batch fails, a warning is
 * logged instead of an exception being thrown, so the service simply finishes and the host keeps
 * running. The second batch repeats the first and also touches USERS, WA_OUTBOX and
 * WA_OPERATION_EVENT. Nothing here retries a failed batch.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace DalviVex.Api.Data;

/// <summary>
/// Idempotent startup schema patch for the new WhatsApp columns/table.
/// Runs in a background service, after the API host has started, so a slow or
/// temporarily unavailable database cannot stop IIS/Kestrel from serving login.
/// </summary>
public sealed class WhatsAppSchemaBootstrap : BackgroundService
{
    private readonly string                              _cs;
    private readonly ILogger<WhatsAppSchemaBootstrap>    _logger;

    /// <summary>
    /// A missing PostgreSQL:ConnectionString key throws when the service is constructed. Database
    /// errors are different: they come later and are only logged.
    /// </summary>
    public WhatsAppSchemaBootstrap(Microsoft.Extensions.Configuration.IConfiguration configuration, ILogger<WhatsAppSchemaBootstrap> logger)
        => (_cs, _logger) = (
            configuration["PostgreSQL:ConnectionString"]
                ?? throw new InvalidOperationException("PostgreSQL connection string is missing."),
            logger);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Newer schema pieces in their own short transactions. A brand-new
        // table must not be blocked by an older optional ALTER on the parent.
        try
        {
            await using var connection = new NpgsqlConnection(_cs);
            // If the host stops during startup, the cancelled token makes this throw. The catch
            // below logs that as a warning too.
            await connection.OpenAsync(ct);
            await using var migration  = connection.CreateCommand();
            // Because ADD COLUMN with a DEFAULT fills existing rows, current WA_GATEWAY_CFG rows
            // end up with NOTIFY_MANAGEMENT 0 and NOTIFY_ACTOR 1. New rule rows default to
            // DELIVERY_MODE 'OFF'.
            migration.CommandText = """
                ALTER TABLE WA_GATEWAY_CFG ADD COLUMN IF NOT EXISTS MANAGEMENT_MSISDN VARCHAR(32);
                ALTER TABLE WA_GATEWAY_CFG ADD COLUMN IF NOT EXISTS NOTIFY_MANAGEMENT SMALLINT DEFAULT 0;
                ALTER TABLE WA_GATEWAY_CFG ADD COLUMN IF NOT EXISTS NOTIFY_ACTOR SMALLINT DEFAULT 1;
                CREATE TABLE IF NOT EXISTS WA_NOTIFICATION_RULE(
                  CFG_ID NUMERIC NOT NULL,EVENT_TYPE VARCHAR(40) NOT NULL,
                  DELIVERY_MODE VARCHAR(10) NOT NULL DEFAULT 'OFF',
                  UPDATED_AT TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                  PRIMARY KEY(CFG_ID,EVENT_TYPE));
                """;
            await migration.ExecuteNonQueryAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WhatsApp settings schema bootstrap deferred");
        }

        // This second batch runs whether or not the first one succeeded. A failure here, such as a
        // missing WA_OUTBOX or USERS table, cannot undo the rule table that the first batch
        // created.
        try
        {
            await using var connection = new NpgsqlConnection(_cs);
            await connection.OpenAsync(ct);
            await using var migration  = connection.CreateCommand();
            // The unique index is partial, so only non-null IDEMPOTENCY_KEY values must be
            // distinct; any number of rows may have no key. The dispatch index relies on STATUS,
            // PRIORITY and CREATED_AT already existing on WA_OUTBOX, since this batch does not add
            // them. UNIQUE(SOURCE_TYPE,SOURCE_ID) allows one event per source row. The ALTERs
            // after the CREATE are still needed because CREATE TABLE IF NOT EXISTS leaves an
            // existing table untouched.
            migration.CommandText = """
                ALTER TABLE WA_GATEWAY_CFG ADD COLUMN IF NOT EXISTS MANAGEMENT_MSISDN VARCHAR(32);
                ALTER TABLE WA_GATEWAY_CFG ADD COLUMN IF NOT EXISTS NOTIFY_MANAGEMENT SMALLINT DEFAULT 0;
                ALTER TABLE WA_GATEWAY_CFG ADD COLUMN IF NOT EXISTS NOTIFY_ACTOR SMALLINT DEFAULT 1;
                ALTER TABLE USERS ADD COLUMN IF NOT EXISTS WHATSAPP_OPT_IN SMALLINT DEFAULT 1;
                ALTER TABLE WA_OUTBOX ADD COLUMN IF NOT EXISTS IDEMPOTENCY_KEY VARCHAR(180);
                ALTER TABLE WA_OUTBOX ADD COLUMN IF NOT EXISTS RECIPIENT_ROLE VARCHAR(20);
                ALTER TABLE WA_OUTBOX ADD COLUMN IF NOT EXISTS SOURCE_TYPE VARCHAR(30);
                ALTER TABLE WA_OUTBOX ADD COLUMN IF NOT EXISTS SOURCE_ID NUMERIC;
                ALTER TABLE WA_OUTBOX ADD COLUMN IF NOT EXISTS CLAIMED_AT TIMESTAMP;
                ALTER TABLE WA_OUTBOX ADD COLUMN IF NOT EXISTS NEXT_ATTEMPT_AT TIMESTAMP;
                CREATE UNIQUE INDEX IF NOT EXISTS UX_WA_OUTBOX_IDEMPOTENCY
                  ON WA_OUTBOX(IDEMPOTENCY_KEY) WHERE IDEMPOTENCY_KEY IS NOT NULL;
                CREATE INDEX IF NOT EXISTS IX_WA_OUTBOX_DISPATCH
                  ON WA_OUTBOX(STATUS,NEXT_ATTEMPT_AT,PRIORITY,CREATED_AT);
                CREATE TABLE IF NOT EXISTS WA_OPERATION_EVENT(
                  ID BIGSERIAL PRIMARY KEY,SOURCE_TYPE VARCHAR(30) NOT NULL,SOURCE_ID NUMERIC NOT NULL,
                  ACTOR_USER_NO NUMERIC NOT NULL,IS_CREDIT SMALLINT DEFAULT 0,STATUS VARCHAR(20) DEFAULT 'NEW',
                  RETRIES INTEGER DEFAULT 0,ERROR_MSG TEXT,CREATED_AT TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                  PROCESSED_AT TIMESTAMP,UNIQUE(SOURCE_TYPE,SOURCE_ID));
                ALTER TABLE WA_OPERATION_EVENT ADD COLUMN IF NOT EXISTS CLAIMED_AT TIMESTAMP;
                ALTER TABLE WA_OPERATION_EVENT ADD COLUMN IF NOT EXISTS NEXT_ATTEMPT_AT TIMESTAMP;
                CREATE INDEX IF NOT EXISTS IX_WA_OPERATION_EVENT_DISPATCH
                  ON WA_OPERATION_EVENT(STATUS,NEXT_ATTEMPT_AT,CREATED_AT);
                CREATE TABLE IF NOT EXISTS WA_NOTIFICATION_RULE(
                  CFG_ID NUMERIC NOT NULL,EVENT_TYPE VARCHAR(40) NOT NULL,
                  DELIVERY_MODE VARCHAR(10) NOT NULL DEFAULT 'OFF',
                  UPDATED_AT TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                  PRIMARY KEY(CFG_ID,EVENT_TYPE));
                """;
            await migration.ExecuteNonQueryAsync(ct);
        }
        catch (Exception ex)
        {
            // A different message from the first catch, so the log shows which batch failed.
            _logger.LogWarning(ex, "WhatsApp schema bootstrap deferred");
        }
    }
}
