using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelvoBex.Features.Market;

/// <summary>Moves planned price changes onto the till once their day has come, by running
/// <see cref="PriceChangeService.ApplyDueAsync"/> on a timer.</summary>
public sealed class PlannedPricesHostedService(
    IServiceScopeFactory scopes, ILogger<PlannedPricesHostedService> logger) : BackgroundService
{
    /// <summary>How often the planned changes are checked.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(5);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Let the host settle (database schema, settings) before the first pass.
            await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // A new scope each pass: PriceChangeService and its DbContext are scoped.
                    using var scope = scopes.CreateScope();
                    var applied = await scope.ServiceProvider.GetRequiredService<PriceChangeService>()
                        .ApplyDueAsync(stoppingToken);
                    if (applied > 0)
                        logger.LogInformation("Planned price changes applied: {Count} batches.", applied);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed pass is retried on the next tick.
                    logger.LogWarning("Planned price changes not applied: {Reason}", ex.GetBaseException().Message);
                }
                await Task.Delay(Every, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
