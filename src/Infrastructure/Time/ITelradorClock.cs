namespace TelvoBex.Infrastructure.Time;

/// <summary>The business clock — UTC truth plus business-local presentation.</summary>
public interface ITelradorClock
{
    /// <summary>Business time zone id.</summary>
    string TimeZoneId { get; }

    /// <summary>Current UTC instant, sync-adjusted.</summary>
    DateTimeOffset UtcNow { get; }

    /// <summary>Current business-local time.</summary>
    DateTimeOffset LocalNow { get; }

    /// <summary>Converts any instant to business-local time.</summary>
    DateTimeOffset ToLocal(DateTimeOffset utcOrAny);

    /// <summary>Converts local time to UTC.</summary>
    DateTimeOffset ToUtc(DateTimeOffset localOrAny);

    /// <summary>Unix seconds of an instant.</summary>
    long ToUnixSeconds(DateTimeOffset instant);

    /// <summary>Formats an instant for display in business local time (<see cref="TimeZoneId"/>).</summary>
    string FormatLocal(DateTimeOffset instant);

    /// <summary>Latest sync snapshot.</summary>
    ClockSyncSnapshot Sync { get; }
}
