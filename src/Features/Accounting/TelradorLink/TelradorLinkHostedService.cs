using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TelvoBex.Features.Accounting.TelradorLink;

/// <summary>
/// The unattended pull of the accounting link. It runs every
/// <see cref="AccountingOptions.LinkPollSeconds"/>, held between 1 and 3600 seconds.
/// When a link is configured, it runs a fresh sync through a scoped
/// <see cref="TelradorLinkService"/>. A failed pull is logged and tried again on the next tick.
/// </summary>
public sealed class TelradorLinkHostedService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IOptions<AccountingOptions> _options;
    private readonly ILogger<TelradorLinkHostedService> _logger;

    public TelradorLinkHostedService(IServiceScopeFactory scopes, IOptions<AccountingOptions> options, ILogger<TelradorLinkHostedService> logger)
    {
        _scopes = scopes;
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A setting of 0 becomes 1 second and 7200 becomes one hour.
        var every = TimeSpan.FromSeconds(Math.Clamp(_options.Value.LinkPollSeconds, 1, 3600));

        // Let startup settle (at most ten seconds), then go on the clock. A failed
        // pull just waits for the next tick.
        try { await Task.Delay(TimeSpan.FromSeconds(Math.Min(10, every.TotalSeconds)), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A new scope per tick, so the scoped service and its database context never
                // outlive one pull.
                using var scope = _scopes.CreateScope();
                var link = scope.ServiceProvider.GetRequiredService<TelradorLinkService>();
                // With no link configured the tick does nothing and waits for the next one.
                if (await link.IsConfiguredAsync(stoppingToken))
                    await link.SyncAsync(fresh: true, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "TELRADOR link: the pull failed; the next one tries again.");
            }

            // The delay counts from the end of a pull, so the ticks drift by the length of each
            // pull.
            try { await Task.Delay(every, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
