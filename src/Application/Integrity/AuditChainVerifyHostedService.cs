using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TelvoBex.Application.Integrity;

/// <summary>
/// Periodic walk of the fiscal audit SHA-256 hash chain, so a break is detected between
/// manual checks. The verdict lands in the process-wide <see cref="FiscalIntegrityState"/>.
///
/// Default interval is 15 minutes; a configured value of zero or less disables the walk.
/// </summary>
public sealed class AuditChainVerifyHostedService(
  IServiceScopeFactory scopes,
  IConfiguration configuration,
  Microsoft.Extensions.Logging.ILogger<AuditChainVerifyHostedService> logger) : BackgroundService
{
  protected override async Task ExecuteAsync(CancellationToken stoppingToken)
  {
    // Fall back to the default 15 min when the setting is absent.
    int minutes = configuration.GetValue<int?>("Integrity:ChainVerifyMinutes") ?? 15;
    // Zero or a negative value ends the service immediately, with no periodic checks for the life
    // of the process.
    if (minutes <= 0)
    {
      return; // disabled
    }
    // The Max guard is redundant after the check above but keeps the delay at least one minute.
    TimeSpan every = TimeSpan.FromMinutes(Math.Max(1, minutes));
    logger.LogInformation("Audit chain IntegrityCheck every {Minutes} min.", every.TotalMinutes);
    while (!stoppingToken.IsCancellationRequested)
    {
      // The delay comes before the first verify, so the first periodic check happens one interval
      // after start-up.
      try { await Task.Delay(every, stoppingToken); }
      catch (OperationCanceledException) { break; }
      try
      {
        // A new scope per tick gives each pass its own DbContext, since the hosted service
        // outlives any request scope.
        using var scope = scopes.CreateScope();
        // Cancellation propagates out of the loop; every other failure is logged and the next tick
        // still runs.
        await scope.ServiceProvider.GetRequiredService<IAuditChainService>().VerifyAsync(stoppingToken);
      }
      catch (Exception ex) when (ex is not OperationCanceledException)
      {
        // Best-effort sweep: a transient DB hiccup shouldn't crash the host or block the
        // next tick.
        logger.LogWarning(ex, "Periodic audit chain IntegrityCheck skipped.");
      }
    }
  }
}
