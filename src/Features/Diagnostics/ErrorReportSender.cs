using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelvoBex.Cloud;
using TelvoBex.Infrastructure.Signing;

namespace TelvoBex.Features.Diagnostics;

/// <summary>
/// Trickles the local <see cref="ErrorReportQueue"/> to the cloud: every <see cref="Every"/> it
/// peeks a batch, sends it with <see cref="ICloudClient.SendErrorReportsAsync"/> and removes what was
/// sent. With the cloud disabled or the device not linked it does nothing and the reports stay in
/// the bounded queue. Its own log category is never captured, so a failed upload cannot feed itself.
/// </summary>
public sealed class ErrorReportSender : BackgroundService
{
    /// <summary>How often the queue is drained.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromSeconds(60);

    /// <summary>Reports per upload.</summary>
    public const int BatchSize = 50;

    private readonly ErrorReportQueue _queue;
    private readonly IServiceScopeFactory _scopes;
    private readonly IFiscalKeyStore _keys;
    private readonly ILogger<ErrorReportSender> _logger;

    public ErrorReportSender(ErrorReportQueue queue, IServiceScopeFactory scopes, IFiscalKeyStore keys, ILogger<ErrorReportSender> logger)
    {
        _queue = queue;
        _scopes = scopes;
        _keys = keys;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Let the host settle before the first upload.
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await SendPendingAsync(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The reports stay queued and are tried again on the next tick.
                    _logger.LogInformation("Error reports not sent, they stay queued: {Reason}", ex.GetBaseException().Message);
                }
                await Task.Delay(Every, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>Sends the queued reports in batches until the queue is empty or a send fails.</summary>
    private async Task SendPendingAsync(CancellationToken ct)
    {
        if (_queue.Count == 0) return;

        using var scope = _scopes.CreateScope();
        var cloud = scope.ServiceProvider.GetRequiredService<ICloudClient>();
        if (!cloud.IsEnabled) return;
        var meta = _keys.ReadMetadata();
        if (meta?.CloudDeviceId is not { } deviceId || string.IsNullOrWhiteSpace(meta.CloudDeviceApiKey)) return;

        while (!ct.IsCancellationRequested)
        {
            var batch = _queue.Peek(BatchSize);
            if (batch.Count == 0) return;
            var wire = batch.Select(r => new CloudErrorReport(
                r.Id, r.OccurredAt, r.LastOccurredAt ?? r.OccurredAt, r.Count, r.Source, r.Level,
                r.Category, r.Action ?? "", r.Message, r.Detail, r.OperatorCode, r.AppVersion)).ToList();
            try
            {
                await cloud.SendErrorReportsAsync(deviceId, meta.CloudDeviceApiKey, wire, ct);
            }
            catch (CloudApiException ex) when (ex.IsRejection && ex.StatusCode is not (401 or 403))
            {
                // The cloud refuses this batch for good: resending it can never succeed.
                _logger.LogInformation("The cloud refused {Count} error report(s) ({Status}); they are dropped.", batch.Count, ex.StatusCode);
            }
            _queue.Remove(batch);
            if (batch.Count < BatchSize) return;
        }
    }
}
