/*
 * Serves GET /health with app identity, version and business clock readings, plus a clock-sync
 * payload from an internal helper.
 */
using TelvoBex.Hosting;
using TelvoBex.Infrastructure.Time;

namespace TelvoBex.Endpoints;

public static class HealthEndpoints
{
    public static RouteGroupBuilder MapHealthEndpoints(this IEndpointRouteBuilder app)
    {
        // An empty prefix keeps the route at /health; the group only adds the Health tag.
        var group = app.MapGroup("")
            .WithTags("Health");

        // UtcNow is read twice, for serverTimeUtc and businessLocalTime, so the two may differ
        // slightly.
        group.MapGet("/health", (ITelradorClock clock) => Results.Ok(new
        {
            status = "ok",
            app = "telvobex",
            version = AppInfo.Version,
            serverTimeUtc = clock.UtcNow,
            serverTime = clock.LocalNow,
            businessTimeZone = clock.TimeZoneId,
            businessLocalTime = clock.FormatLocal(clock.UtcNow),
            clock = ClockPayload(clock)
        }))
            .WithName("Health");

        return group;
    }

    internal static object ClockPayload(ITelradorClock clock)
    {
        var sync = clock.Sync;
        // Skew rounds to one decimal, so 2.36 becomes 2.4. An OS clock change of 12.6 seconds
        // becomes 13, and the field stays null when no change was recorded.
        return new
        {
            businessTimeZone = clock.TimeZoneId,
            telradorTimeSynced = sync.HasSample,
            timeFresh = sync.Fresh,
            osSkewSeconds = Math.Round(sync.OsSkewSeconds, 1),
            lastSyncedAt = sync.SampledAt,
            maxSkewSeconds = sync.MaxSkewSeconds,
            sampleFromDisk = sync.FromDisk,
            osClockChangedSeconds = sync.OsChangedSeconds is { } changed
                ? Math.Round(changed)
                : (double?)null,
            lastOsClockChangedAt = sync.OsChangedAt,
            driftSource = "SIATK HTTP Date"
        };
    }
}
