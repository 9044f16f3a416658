namespace DalviVex.Api.Data;

/// <summary>
/// Purges the held sales older than 24 hours (HeldSalesService.PurgeExpired) when the app starts and every 15 minutes.
/// </summary>
public sealed class HeldSalesExpiryWorker(IServiceProvider services, ILogger<HeldSalesExpiryWorker> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Yield first so ExecuteAsync hands control back to the host at once and the first purge
        // does not hold up startup.
        await Task.Yield();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var scope = services.CreateScope();
                await scope.ServiceProvider.GetRequiredService<HeldSalesService>().PurgeExpired(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { logger.LogWarning(ex, "Held sales expiry deferred"); }
            // The delay sits outside the try, so cancellation while waiting ends ExecuteAsync
            // through the thrown exception.
            await Task.Delay(TimeSpan.FromMinutes(15), ct);
        }
    }
}
