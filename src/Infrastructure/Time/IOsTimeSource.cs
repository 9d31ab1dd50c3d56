namespace TelvoBex.Infrastructure.Time;

/// <summary>Raw OS time sources.</summary>
public interface IOsTimeSource
{
    /// <summary>Current UTC time from the operating system.</summary>
    DateTimeOffset OsUtcNow { get; }

    /// <summary>Monotonic milliseconds.</summary>
    long MonotonicMs { get; }
}
