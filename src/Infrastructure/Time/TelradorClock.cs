using Microsoft.Extensions.Options;

namespace TelvoBex.Infrastructure.Time;

public sealed class TelradorClock : ITelradorClock
{
    private readonly TimeZoneInfo _timeZone;
    private readonly string _displayFormat;
    private readonly SiatkClockSync _sync;

    public TelradorClock(IOptions<TelradorTimeOptions> options, SiatkClockSync sync)
    {
        _sync = sync;
        var o = options.Value;
        // Blank or whitespace config falls back to the same defaults TelradorTimeOptions carries, so an
        // explicitly empty setting does not break startup.
        TimeZoneId = string.IsNullOrWhiteSpace(o.TimeZoneId) ? "Europe/Belgrade" : o.TimeZoneId.Trim();
        _displayFormat = string.IsNullOrWhiteSpace(o.DisplayFormat) ? "dd/MM/yyyy HH:mm" : o.DisplayFormat.Trim();
        try
        {
            _timeZone = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId);
        }
        catch (TimeZoneNotFoundException ex)
        {
            // Fails construction, and so the first resolve, on an id the OS does not know, rather
            // than running on a wrong zone.
            throw new InvalidOperationException(
                $"Unknown {TelradorTimeOptions.SectionName}:TimeZoneId '{TimeZoneId}'. Use an IANA id such as Europe/Belgrade.", ex);
        }
    }

    public string TimeZoneId { get; }

    /// <summary>
    /// The OS time goes through the SIATK correction on every read; LocalNow and Sync build on the
    /// same state.
    /// </summary>
    public DateTimeOffset UtcNow => _sync.Apply(DateTimeOffset.UtcNow);

    public DateTimeOffset LocalNow => TimeZoneInfo.ConvertTime(UtcNow, _timeZone);

    public DateTimeOffset ToLocal(DateTimeOffset utcOrAny) => TimeZoneInfo.ConvertTime(utcOrAny, _timeZone);

    /// <summary>
    /// Reads the value's clock time as time in the configured zone; the offset it carries plays no
    /// part.
    /// </summary>
    public DateTimeOffset ToUtc(DateTimeOffset localOrAny) =>
        new DateTimeOffset(localOrAny.DateTime, _timeZone.GetUtcOffset(localOrAny.DateTime)).ToUniversalTime();

    public long ToUnixSeconds(DateTimeOffset instant) => instant.ToUnixTimeSeconds();

    public string FormatLocal(DateTimeOffset instant) => ToLocal(instant).ToString(_displayFormat);

    public ClockSyncSnapshot Sync => _sync.Snapshot();
}
