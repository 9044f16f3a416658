/*
 * Queues a WhatsApp notification by upserting a row into WA_OPERATION_EVENT and then pulsing the
 * wake signal, so whatever sends the queue can act without waiting. Errors are logged, not thrown.
 */
using Npgsql;

namespace DalviVex.Api.Data;

public sealed class WhatsAppOperationNotifier(
    Microsoft.Extensions.Configuration.IConfiguration configuration,
    WhatsAppWakeSignal wake,
    ILogger<WhatsAppOperationNotifier> logger)
{
    /// <summary>
    /// Construction fails at once if the connection string is absent.
    /// </summary>
    private readonly string _cs = configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("PostgreSQL connection string is missing.");

    public async Task EnqueueAsync(string sourceType, long sourceId, long actorUserNo, bool isCredit, CancellationToken ct)
    {
        try
        {
            await using NpgsqlConnection cn = new(_cs);
            await cn.OpenAsync(ct);
            await using NpgsqlCommand c = cn.CreateCommand();
            // Keeps one row per SOURCE_TYPE and SOURCE_ID. Re-queuing always overwrites the actor
            // and credit flag. A FAILED row is reset to NEW, with zero retries, no error and an
            // immediate attempt time. Any other status keeps its state.
            c.CommandText = """
INSERT INTO WA_OPERATION_EVENT(SOURCE_TYPE,SOURCE_ID,ACTOR_USER_NO,IS_CREDIT,STATUS,NEXT_ATTEMPT_AT)
VALUES(:T,:I,:U,:C,'NEW',CURRENT_TIMESTAMP)
ON CONFLICT(SOURCE_TYPE,SOURCE_ID) DO UPDATE
   SET ACTOR_USER_NO=EXCLUDED.ACTOR_USER_NO,
       IS_CREDIT=EXCLUDED.IS_CREDIT,
       STATUS=CASE WHEN WA_OPERATION_EVENT.STATUS='FAILED' THEN 'NEW' ELSE WA_OPERATION_EVENT.STATUS END,
       RETRIES=CASE WHEN WA_OPERATION_EVENT.STATUS='FAILED' THEN 0 ELSE WA_OPERATION_EVENT.RETRIES END,
       ERROR_MSG=CASE WHEN WA_OPERATION_EVENT.STATUS='FAILED' THEN NULL ELSE WA_OPERATION_EVENT.ERROR_MSG END,
       NEXT_ATTEMPT_AT=CASE WHEN WA_OPERATION_EVENT.STATUS='FAILED' THEN CURRENT_TIMESTAMP ELSE WA_OPERATION_EVENT.NEXT_ATTEMPT_AT END
""";
            c.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Varchar).Value = sourceType;
            c.Parameters.Add("I", NpgsqlTypes.NpgsqlDbType.Bigint).Value = sourceId;
            c.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = actorUserNo;
            // The boolean is stored as an integer, 1 or 0.
            c.Parameters.Add("C", NpgsqlTypes.NpgsqlDbType.Integer).Value = isCredit ? 1 : 0;
            await c.ExecuteNonQueryAsync(ct);
            // Pulsed only after the upsert succeeds.
            wake.Pulse();
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, ends here and is not rethrown.
            logger.LogError(ex, "Could not queue WhatsApp event {Type}/{Id}", sourceType, sourceId);
        }
    }
}
