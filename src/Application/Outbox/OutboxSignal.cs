namespace TelvoBex.Application.Outbox;

/// <summary>
/// Wakes the outbox drain loop (<see cref="OutboxSyncHostedService"/>) when there is something to
/// send: a new coupon, a requeue, or ATK coming back. A notify that lands while nobody waits is
/// kept, so the next wait returns at once.
/// </summary>
public sealed class OutboxSignal
{
    private readonly object _gate = new();

    // RunContinuationsAsynchronously — the waiting loop must not resume on the caller's stack.
    private TaskCompletionSource _signal = NewSignal();

    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void Notify()
    {
        lock (_gate) _signal.TrySetResult();
    }

    /// <summary>
    /// Waits until <see cref="Notify"/> is called or the timeout passes. A timeout is not an
    /// error; cancellation propagates.
    /// </summary>
    public async Task WaitAsync(TimeSpan timeout, CancellationToken ct)
    {
        Task signal;
        lock (_gate) signal = _signal.Task;

        try
        {
            await signal.WaitAsync(timeout, ct);
        }
        catch (TimeoutException) { }

        lock (_gate)
        {
            // The fired signal is replaced, so the next wait blocks until the next notify.
            if (_signal.Task.IsCompleted)
                _signal = NewSignal();
        }
    }
}
