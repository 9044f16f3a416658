namespace DalviVex.Api.Data;

/// <summary>
/// Low-latency wake signal used by the WhatsApp workers. The posting path
/// signals it after a committed order/credit transition, while the workers
/// keep a small fallback poll for durability and legacy rows across failovers.
/// </summary>
public sealed class WhatsAppWakeSignal
{
    /// <summary>
    /// Max count of one coalesces pulses, so several Pulse calls before a wait produce a single
    /// wake.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);

    public void Pulse()
    {
        // A full semaphore is sufficient: the worker will observe work on wake.
        if (_signal.CurrentCount == 0) { try { _signal.Release(); } catch (SemaphoreFullException) { } }
    }

    public async Task WaitAsync(TimeSpan fallback, CancellationToken ct)
    {
        try
        {
            // A timeout returns false, which is ignored; the caller then does its fallback poll.
            await _signal.WaitAsync(fallback, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Host shutdown; let the worker loop observe cancellation.
        }
    }
}
