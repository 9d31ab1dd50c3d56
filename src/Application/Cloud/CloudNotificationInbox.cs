namespace TelvoBex.Application.Cloud;

using TelvoBex.Cloud;

/// <summary>
/// Unread cloud notifications, held in memory only. Every change bumps a version that
/// long-polling readers wait on. Access is serialised by <c>lock</c>.
/// </summary>
public sealed class CloudNotificationInbox
{
    private readonly object _gate = new();
    private readonly List<CloudNotification> _items = [];
    private long _version;

    // RunContinuationsAsynchronously — without it the waiting readers would resume on the
    // stack of whoever called Add(), Replace() or Remove().
    private TaskCompletionSource _changed = NewSignal();

    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public (long Version, IReadOnlyList<CloudNotification> Unread) Snapshot()
    {
        // This returns a copy ordered newest first, so callers can enumerate it without holding
        // the lock.
        lock (_gate) return (_version, _items.OrderByDescending(x => x.CreatedAt).ToList());
    }

    /// <summary>
    /// Replaces the whole list with the items of <paramref name="unread"/> that have not been read.
    /// </summary>
    public void Replace(IReadOnlyList<CloudNotification> unread)
    {
        lock (_gate)
        {
            _items.Clear();
            // Items that are already read are dropped. An empty list clears the inbox and still
            // bumps the version.
            _items.AddRange(unread.Where(x => !x.ReadAt.HasValue));
            Bump();
        }
    }

    public void Add(CloudNotification n)
    {
        lock (_gate)
        {
            // Adding a duplicate id changes nothing and leaves the version alone, so waiting
            // readers are not woken for nothing.
            if (_items.Any(x => x.Id == n.Id)) return;
            _items.Add(n);
            Bump();
        }
    }

    /// <summary>
    /// Removes one notification by its id; the version changes only if something was removed.
    /// </summary>
    public void Remove(Guid id)
    {
        lock (_gate)
        {
            if (_items.RemoveAll(x => x.Id == id) > 0) Bump();
        }
    }

    /// <summary>
    /// Waits until the version differs from <paramref name="since"/> or the timeout passes.
    /// A timeout is not an error — the caller just asks again.
    /// </summary>
    public async Task WaitForChangeAsync(long since, TimeSpan wait, CancellationToken ct)
    {
        Task signal;
        lock (_gate)
        {
            // The version is checked and the signal taken under one lock, so a change that lands
            // in between cannot be missed.
            if (_version != since) return;
            signal = _changed.Task;
        }

        try
        {
            // A change after the lock is released still completes this task, because Bump only
            // replaces the signal after completing the old one. Cancellation propagates and is not
            // swallowed.
            await signal.WaitAsync(wait, ct);
        }
        catch (TimeoutException) { }
    }

    private void Bump()
    {
        _version++;
        // The old signal is swapped out before it completes, so any reader that wakes and calls
        // WaitForChangeAsync again picks up the new task instead of one that is already done.
        var old = _changed;
        _changed = NewSignal();
        old.TrySetResult();
    }
}
