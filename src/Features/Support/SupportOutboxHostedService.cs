using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelvoBex.Features.Support;

/// <summary>Drains the support queue in the background, so an operator's queued ticket is still sent
/// without them retrying.</summary>
public sealed class SupportOutboxHostedService : BackgroundService
{
    /// <summary>How often the queue is checked.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromSeconds(60);

    private readonly IServiceScopeFactory scopes;
    private readonly ILogger<SupportOutboxHostedService> logger;

    public SupportOutboxHostedService(IServiceScopeFactory scopes, ILogger<SupportOutboxHostedService> logger)
    {
        this.scopes = scopes;
        this.logger = logger;
    }

    /// <summary>
    /// Loops until the host stops. The only exit is the outer catch, which swallows cancellation
    /// during either delay so shutdown doesn't surface as a failure.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Let the host settle after a restart before the first attempt.
            await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // A new scope each pass, because SupportService is registered scoped and this
                    // service lives for the whole host lifetime.
                    using var scope = scopes.CreateScope();
                    var support = scope.ServiceProvider.GetRequiredService<SupportService>();
                    if (await support.HasPendingAsync(stoppingToken))
                        await support.FlushAsync(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any failure other than cancellation is logged and the loop continues, so one
                    // bad pass never stops later attempts.
                    logger.LogWarning("Support queue not flushed, it stays queued: {Reason}", ex.GetBaseException().Message);
                }

                // Waits after every pass, success or failure, so a down endpoint is retried at
                // most once per minute.
                await Task.Delay(Every, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
