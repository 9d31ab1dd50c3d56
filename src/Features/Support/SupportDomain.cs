using System.Text.Json.Serialization;

namespace TelvoBex.Features.Support;

/// <summary>
/// Thrown when the cloud is unreachable and the outbox cannot accept the request.
/// </summary>
public sealed class SupportUnavailableException : Exception
{
    /// <summary>
    /// The message passes unchanged to Exception, so it is what callers see; no inner exception is
    /// kept, so the cause of the failed cloud call is not carried here.
    /// </summary>
    public SupportUnavailableException(string message) : base(message) { }
}

/// <summary>
/// Thrown when the cloud authoritatively reports a specific ticket as not found.
/// </summary>
public sealed class SupportNotFoundException : Exception
{
    public SupportNotFoundException(string message) : base(message) { }
}

/// <summary>
/// Thrown when enqueueing would exceed the outbox limit.
/// </summary>
public sealed class SupportQueueFullException : Exception
{
    /// <summary>
    /// Each type has only a message constructor, so callers distinguish unreachable, not-found and
    /// queue-full cases by exception type alone.
    /// </summary>
    public SupportQueueFullException(string message) : base(message) { }
}

/// <summary>
/// Aggregated read result for the list endpoint: the cloud's tickets plus the
/// local pending-sent snapshot (so the UI doesn't have to wait for sync)
/// plus an offline flag indicating whether the cloud call succeeded.
/// </summary>
public sealed record SupportListResult(
    IReadOnlyList<TelvoBex.Cloud.CloudSupportTicketSummary> Items,
    IReadOnlyList<SupportPendingDto> Pending,
    bool Offline);
