namespace TelvoBex.Infrastructure.Time;

public sealed class TelradorTimeOptions
{
    public const string SectionName = "TelradorTime";

    public string TimeZoneId { get; set; } = "Europe/Belgrade";
    public string DisplayFormat { get; set; } = "dd/MM/yyyy HH:mm";

    /// <summary>Max accepted OS↔SIATK clock gap before issuing is blocked (NID 10.1 - ±15 min).</summary>
    public int MaxSkewSeconds { get; set; } = 900;

    /// <summary>A SIATK sample older than this counts as stale and `TelradorClock.UtcNow` falls back to the OS.</summary>
    public int SampleFreshSeconds { get; set; } = 180;
    /// <summary>OS clock change smaller than this refreshes the sample's OS baseline (NTP/DST).</summary>
    public int OsChangeThresholdSeconds { get; set; } = 30;

    /// <summary>Background refresh tick; each tick does at most one (cheap, cached) status call.</summary>
    public int MonitorSeconds { get; set; } = 5;
}
