/*
 * Sends a device's recovery-key email or queues it. FlushAsync handles the queue, and HasPending
 * reports whether queued work remains.
 */
namespace TelvoBex.Application.Setup;

public interface IRecoveryKeyEmailOutbox
{
    Task<string> SendOrQueueAsync(Guid deviceId, CancellationToken ct = default);

    Task FlushAsync(CancellationToken ct = default);

    bool HasPending { get; }
}
