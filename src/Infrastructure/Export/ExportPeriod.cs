using System.Globalization;
using TelvoBex.Infrastructure.Time;

namespace TelvoBex.Infrastructure.Export;

/// <summary>
/// A range of business-local days (yyyy-MM-dd), both days included. Either bound may be left open.
/// As instants the range is half-open: the start of <c>From</c> up to the start of the day after <c>To</c>.
/// </summary>
public sealed class ExportPeriod
{
    private ExportPeriod(DateOnly? from, DateOnly? to)
    {
        From = from;
        To = to;
    }

    private DateOnly? From { get; }

    private DateOnly? To { get; }

    /// <summary>Parses the query values; blank means open. Throws ArgumentException on a bad date or a reversed range.</summary>
    public static ExportPeriod Parse(string? from, string? to)
    {
        var f = Day(from, "from");
        var t = Day(to, "to");
        if (f is { } a && t is { } b && a > b)
            throw new ArgumentException("Data 'from' nuk mund të jetë pas datës 'to'.");
        return new ExportPeriod(f, t);
    }

    /// <summary>File-name part, e.g. "-2026-01-01_2026-01-31"; null when both bounds are open.</summary>
    public string? Suffix => From is null && To is null
        ? null
        : $"-{From?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "fillim"}_{To?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "sot"}";

    /// <summary>The bounds as instants in the business time zone; the end is exclusive.</summary>
    public (DateTimeOffset? Start, DateTimeOffset? End) Instants(ITelradorClock clock)
    {
        var zone = TimeZoneInfo.FindSystemTimeZoneById(clock.TimeZoneId);
        return (From is { } f ? StartOf(f, zone) : null, To is { } t ? StartOf(t.AddDays(1), zone) : null);
    }

    /// <summary>The bounds as Unix seconds; the end is exclusive.</summary>
    public (long? From, long? To) Unix(ITelradorClock clock)
    {
        var (start, end) = Instants(clock);
        return (start is { } s ? clock.ToUnixSeconds(s) : null, end is { } e ? clock.ToUnixSeconds(e) : null);
    }

    private static DateTimeOffset StartOf(DateOnly day, TimeZoneInfo zone)
    {
        var local = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        return new DateTimeOffset(local, zone.GetUtcOffset(local));
    }

    private static DateOnly? Day(string? raw, string name)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (!DateOnly.TryParseExact(raw.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            throw new ArgumentException($"Data '{name}' duhet të jetë në formatin yyyy-MM-dd.");
        return d;
    }
}
