/*
 * Turns the register's cloud data consent on or off. It first checks GetStatus for a configured
 * cloud and a linked device, then asks the cloud to record the choice and saves the returned
 * consent in the key store metadata. On withdrawal it clears the cloud sync timestamps of all
 * local coupons and articles. On grant it immediately tries one coupon push and one catalog sync
 * in a fresh scope. The result pairs a status read again after the change with the cloud's
 * deletion counts.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelvoBex.Cloud;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Signing;
using TelvoBex.Persistence;

namespace TelvoBex.Application.Cloud;

public sealed record CloudConsentStatusDto(
    bool CloudConfigured,
    bool Linked,
    bool Granted,
    string Explanation);

/// <summary>
/// The two counts come straight from the cloud's response and are passed through unchanged; on a
/// grant they are whatever the cloud reports.
/// </summary>
public sealed record CloudConsentChangeDto(
    CloudConsentStatusDto Status,
    int DeletedFromCloudCoupons,
    int DeletedFromCloudArticles);

public sealed partial class CloudConsentService(
    ICloudClient cloud,
    IFiscalKeyStore keys,
    TelradorDbContext db,
    IOptions<CloudOptions> options,
    IServiceScopeFactory scopes,
    ILogger<CloudConsentService> logger) : ICloudConsentService
{
    public const string Explanation =
        "By default receipts and articles stay on this device only. If you agree, copies are kept in your DalroNix cloud account for reporting and for sharing the catalog between registers. You can withdraw at any time and the cloud copies are deleted.";

    /// <summary>
    /// Throws InvalidOperationException when the cloud is not configured or the register is
    /// unlinked, before any remote call, so nothing changes locally in those cases.
    /// </summary>
    public async Task<CloudConsentChangeDto> SetAsync(bool granted, CancellationToken ct = default)
    {
        var status = GetStatus();
        if (!status.CloudConfigured)
            throw new InvalidOperationException("Cloud is not enabled on this device.");

        var meta = keys.ReadMetadata();
        // Both the status flag and a device id in the metadata are required; a null metadata
        // object also fails here, which is why meta is used without a null check below.
        if (!status.Linked || meta?.CloudDeviceId is not { } deviceId)
            throw new InvalidOperationException(
                "This register is not linked to the cloud yet. Use the activation code first.");

        var result = await cloud.SetDataConsentAsync(deviceId, granted, ct);

        // The stored flag and the branch below follow the server's returned consent, not the
        // requested value, so local state matches what the cloud actually recorded.
        keys.SaveMetadata(meta with { CloudDataConsent = result.Consent.Granted });

        if (!result.Consent.Granted)
        {
            // Local high-water marks must be cleared too.
            _ = await db.Coupons.ExecuteUpdateAsync(
                x => x.SetProperty(c => c.CloudSyncedAt, (DateTimeOffset?)null),
                ct);
            _ = await db.Articles.ExecuteUpdateAsync(
                x => x.SetProperty(a => a.CloudSyncedAt, (DateTimeOffset?)null),
                ct);
            logger.LogInformation(
                "Cloud storage of receipts and articles withdrawn; cloud deleted {Coupons} coupon(s) and {Articles} article(s).",
                result.DeletedCoupons,
                result.DeletedArticles);
        }
        else
        {
            // Sync failures are logged and swallowed, so a successful grant still returns
            // normally; cancellation still propagates.
            await TrySyncNowAsync(ct);
        }

        return new CloudConsentChangeDto(
            GetStatus(),
            result.DeletedCoupons,
            result.DeletedArticles);
    }

    private async Task TrySyncNowAsync(CancellationToken ct)
    {
        try
        {
            // A new scope resolves the sync services with their own scoped dependencies; coupons
            // are pushed before the catalog is synced.
            using var scope = scopes.CreateScope();
            await scope.ServiceProvider.GetRequiredService<ICloudCouponSyncService>().PushPendingAsync(ct);
            await scope.ServiceProvider.GetRequiredService<ICloudCatalogSyncService>().SyncAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The background heartbeat will retry.
            logger.LogWarning(ex, "First cloud sync after consent failed; the heartbeat will retry.");
        }
    }
}
