/*
 * Background loop that waits 20 seconds after startup, then every 30 seconds asks the platform for
 * item cleanup jobs, runs each one against the local database and reports back. Each round gets a
 * fresh DI scope. PREVIEW sends the eligibility list, DELETE deletes the approved ids and reports
 * the outcome, and ACK_ONLY resends a journaled result if one exists. A failing job is logged and
 * reported without stopping the rest, and a failed poll is logged and retried next round.
 */
using Npgsql;
namespace DalviVex.Api;

/// <summary>
/// Platform-directed, allow-listed cleanup of unreferenced items inside the local tenant database.
/// </summary>
public sealed class ItemCleanupWorker(IServiceProvider services, ILogger<ItemCleanupWorker> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Yields first so host startup is not held up by this method.
        await Task.Yield();
        await Task.Delay(TimeSpan.FromSeconds(20), ct);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var scope = services.CreateScope();
                var platform = scope.ServiceProvider.GetRequiredService<PlatformIntegrationService>();
                var db = scope.ServiceProvider.GetRequiredService<ItemCleanupDatabase>();
                foreach (var job in await platform.PollItemCleanupAsync(ct))
                {
                    try
                    {
                        // An unknown action, or ACK_ONLY with no journal row, sends nothing.
                        if (job.Action == "PREVIEW")
                        {
                            await platform.SendItemCleanupPreviewAsync(job.Id, await db.PreviewAsync(ct), ct);
                        }
                        else if (job.Action == "DELETE")
                        {
                            await platform.SendItemCleanupCompleteAsync(job.Id, await db.DeleteApprovedAsync(job.Id, job.EligibleIds, ct), ct);
                        }
                        else if (job.Action == "ACK_ONLY" && await db.ReadJournalAsync(job.Id, ct) is { } completed)
                            await platform.SendItemCleanupCompleteAsync(job.Id, completed, ct);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Item cleanup {Job} failed", job.Id);
                        // A DELETE that already has a journal row is not reported as failed. The
                        // check uses CancellationToken.None so the host token cannot cut it short.
                        if (job.Action == "DELETE" && await db.HasJournalAsync(job.Id, CancellationToken.None)) continue;
                        // Database errors are replaced by a fixed code, and other messages are cut
                        // to 500 characters. A failure to report is only logged.
                        try { await platform.SendItemCleanupErrorAsync(job.Id, ex is PostgresException ? "DATABASE_ERROR: راجع سجل الجهاز الرئيسي" : ex.Message[..Math.Min(ex.Message.Length, 500)], ct); } catch (Exception reportEx) { logger.LogWarning(reportEx, "Could not report item cleanup failure"); }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (HttpRequestException ex) { logger.LogWarning("Item cleanup platform unavailable: {Message}", ex.Message); }
            catch (Exception ex) { logger.LogError(ex, "Item cleanup polling failed"); }
            // On shutdown this delay throws, and since it is outside the try the exception ends
            // the loop.
            await Task.Delay(TimeSpan.FromSeconds(30), ct);
        }
    }
}
