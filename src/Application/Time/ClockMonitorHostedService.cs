/*
 * Runs a loop that waits MonitorSeconds, calls SiatkClockSync.Tick, and for each returned event
 * logs a warning and adds a "Clock" AuditLog row. A tick's rows share one timestamp and are saved
 * together. Because the hosted service outlives any request, it opens a fresh scope per tick for
 * the DbContext. A failed tick is logged and skipped, and cancellation ends the loop.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;
using TelvoBex.Domain.Entities;

namespace TelvoBex.Application.Time;

/// <summary>
/// Agent-side background sampler for the Windows system clock.
///
/// <para>
/// On each tick it persists any new clock evidence reported by the clock sync
/// as audit log entries.
/// </para>
/// </summary>
public sealed class ClockMonitorHostedService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly SiatkClockSync _clockSync;
    private readonly ITelradorClock _clock;
    private readonly IOptions<TelradorTimeOptions> _options;
    private readonly ILogger<ClockMonitorHostedService> _logger;

    public ClockMonitorHostedService(
        IServiceScopeFactory scopes,
        SiatkClockSync clockSync,
        ITelradorClock clock,
        IOptions<TelradorTimeOptions> options,
        ILogger<ClockMonitorHostedService> logger)
    {
        _scopes = scopes;
        _clockSync = clockSync;
        _clock = clock;
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var monitorSeconds = _options.Value.MonitorSeconds;
        // Zero or less disables the monitor; returning ends only this loop, not the host.
        if (monitorSeconds <= 0)
            return;

        var every = TimeSpan.FromSeconds(Math.Max(1, monitorSeconds));
        _logger.LogInformation("Windows clock monitor every {Seconds}s.", every.TotalSeconds);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes before the first Tick, so no sample is taken at startup, only
                // after a full period.
                await Task.Delay(every, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            try
            {
                var events = _clockSync.Tick();
                if (events.Count == 0)
                    continue;

                // The scope is opened only when there are events, so quiet ticks never touch the
                // database.
                using var scope = _scopes.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<TelradorDbContext>();

                // Read once, so every event of one tick gets the same At value from the
                // application clock.
                var now = _clock.UtcNow;
                foreach (var ev in events)
                {
                    _logger.LogWarning("{Action}: {Details}", ev.Action, ev.Details);
                    db.AuditLogs.Add(new AuditLog
                    {
                        Action = ev.Action,
                        EntityType = "Clock",
                        Details = ev.Details,
                        At = now,
                    });
                }

                await db.SaveChangesAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The filter excludes cancellation, so a stop during the save leaves ExecuteAsync
                // instead of being logged; any other failure drops only this tick's unsaved rows.
                _logger.LogWarning(ex, "Clock monitor tick skipped.");
            }
        }
    }
}
