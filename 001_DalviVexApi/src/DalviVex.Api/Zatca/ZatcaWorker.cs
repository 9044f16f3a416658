using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalviVex.Api.Zatca;

/// <summary>
/// Wakes immediately after the meaningful outcome of a browser request is known. The periodic
/// worker loop remains the recovery path, but active users never have to wait for that interval.
/// </summary>
public sealed class ZatcaWakeSignal
{
    private readonly SemaphoreSlim _signal = new(0, 1);

    public void Pulse()
    {
        // At most one wake-up is ever needed; repeated submissions coalesce.
        try { _signal.Release(); } catch (SemaphoreFullException) { }
    }

    public async Task WaitAsync(TimeSpan fallbackInterval, CancellationToken cancellationToken) =>
        await _signal.WaitAsync(fallbackInterval, cancellationToken);
}

/// <summary>
/// Builds ZATCA documents from the queued sale state and submits them outside the HTTP sale
/// flow; the durable queue drives ZATCA.
/// </summary>
public sealed class ZatcaWorker : Microsoft.Extensions.Hosting.BackgroundService
{
    private readonly ZatcaRepository _repository;
    private readonly ZatcaDocumentBuilder _builder;
    private readonly IServiceScopeFactory _scopes;
    private readonly IOptions<ZatcaOptions> _options;
    private readonly ZatcaWakeSignal _wakeSignal;
    private readonly ILogger<ZatcaWorker> _logger;
    private readonly string _worker = $"{Environment.MachineName}:{Environment.ProcessId}";

    public ZatcaWorker(
        ZatcaRepository repository,
        ZatcaDocumentBuilder builder,
        IServiceScopeFactory scopes,
        IOptions<ZatcaOptions> options,
        ZatcaWakeSignal wakeSignal,
        ILogger<ZatcaWorker> logger)
    {
        _repository = repository;
        _builder = builder;
        _scopes = scopes;
        _options = options;
        _wakeSignal = wakeSignal;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The base class can perform its first loop synchronously inside StartAsync. ZATCA must
        // never delay host startup.
        await Task.Yield();

        if (!_options.Value.WorkerEnabled)
        {
            _logger.LogInformation("ZATCA worker is disabled by configuration");
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _repository.HeartbeatAsync(stoppingToken);
                var batch = await _repository.ClaimAsync(_worker, _options.Value.BatchSize, stoppingToken);
                foreach (var item in batch)
                {
                    ZatcaGeneratedDocument? signed = null;
                    try
                    {
                        using var scope = _scopes.CreateScope();
                        var sender = scope.ServiceProvider.GetRequiredService<ZatcaProductionSubmissionService>();

                        signed = await _repository.LoadSignedAsync(item, stoppingToken);
                        if (signed is null)
                        {
                            var snapshot = await _repository.LoadSnapshotAsync(item, stoppingToken);
                            var document = _builder.Build(snapshot);
                            signed = await sender.SignAsync(item, document, stoppingToken);
                            await _repository.MarkSignedAsync(item, signed, stoppingToken);

                            // Prepared durably before ZATCA receives the invoice.
                            try
                            {
                                var prepared = scope.ServiceProvider.GetRequiredService<Data.InvoicePdfService>();
                                await prepared.GenerateAsync(item.InvoiceNo, stoppingToken, regenerate: true, "a4");
                            }
                            catch (Exception pdfEx) when (pdfEx is not OperationCanceledException)
                            {
                                // Signing is already durable. A missing template/write must not
                                // cause a duplicate submission when the worker retries.
                                _logger.LogWarning(pdfEx, "Invoice {InvoiceNo} was signed locally, but refreshing its PDF failed", item.InvoiceNo);
                            }
                        }

                        // Hosted sale production remains opt-in; local signing above still ensures
                        // the PDF commits to the XML already prepared for ZATCA.
                        var autoSubmit = await _repository.AutoSendEnabledAsync(item, stoppingToken);
                        if (!autoSubmit)
                        {
                            await _repository.MarkWaitingForSendAsync(item, stoppingToken);
                            continue;
                        }

                        var result = await sender.SubmitSignedAsync(item, signed, stoppingToken);
                        await _repository.CompleteLiveAsync(item, result, stoppingToken);

                        // ZATCA can accept before a receiving-printer PDF can be rendered. Everything
                        // above is durable, so the printer download is retried/refreshed on demand
                        // without sending the invoice again.
                        try
                        {
                            var pdf = scope.ServiceProvider.GetRequiredService<Data.InvoicePdfService>();
                            await pdf.GenerateAsync(item.InvoiceNo, stoppingToken, regenerate: true, "a4");
                            await pdf.GenerateCashierAsync(item.InvoiceNo, stoppingToken, null,
                                false, regenerate: true);
                        }
                        catch (Exception pdfEx) when (pdfEx is not OperationCanceledException)
                        {
                            _logger.LogWarning(pdfEx, "ZATCA accepted invoice {InvoiceNo}, but refreshing its PDF failed", item.InvoiceNo);
                        }
                    }
                    catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                    {
                        _logger.LogWarning(
                            "ZATCA processing failed for invoice {InvoiceNo}: {Code}",
                            item.InvoiceNo, ex.Message.Split(':', 2)[0]);
                        await _repository.FailAsync(item, signed, ex, stoppingToken);
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Infrastructure failures remain durable pending rows; polling continues.
                _logger.LogError(ex, "ZATCA worker cycle failed");
            }

            await _wakeSignal.WaitAsync(
                TimeSpan.FromSeconds(Math.Clamp(_options.Value.PollSeconds, 5, 3600)), stoppingToken);
        }
    }
}
