/*
 * Pushes coupons not yet mirrored to the cloud, in batches of up to 50 and at most ten batches per
 * call. It does nothing unless the cloud is configured, the device is linked and data consent is
 * granted. Each batch loads unsynced coupons with their lines, payments and tax groups, sends
 * them, and stamps CloudSyncedAt on every row the response did not name in an error. The _skip
 * field counts rows left unsynced by errors. It is reset at the start of each call and shared by
 * that call's batches, so the offset query moves past those rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelvoBex.Cloud;
using TelvoBex.Domain.Entities;
using TelvoBex.Domain.Enums;
using TelvoBex.Infrastructure.Signing;
using TelvoBex.Persistence;

namespace TelvoBex.Application.Cloud;

public sealed class CloudCouponSyncService(
    ICloudClient cloud,
    IFiscalKeyStore keys,
    TelradorDbContext db,
    IOptions<CloudOptions> options,
    ILogger<CloudCouponSyncService> logger) : ICloudCouponSyncService
{
    /// <summary>
    /// Used as the query offset because stamped rows drop out of the filter while errored rows stay
    /// in it at the front of the order.
    /// </summary>
    private int _skip;

    public async Task<int> PushPendingAsync(CancellationToken ct = default)
    {
        if (!options.Value.IsConfigured) return 0;
        var meta = keys.ReadMetadata();
        if (meta?.CloudDeviceId is not { } deviceId) return 0;
        if (meta.CloudDataConsent != true) return 0;

        var pushed = 0;
        _skip = 0;
        // Example: 120 eligible rows with no errors push 50, 50 and 20, then the fourth batch
        // returns 0 with _skip unchanged and the loop stops, returning 120. At most 500 rows are
        // pushed per call.
        for (var batch = 0; batch < 10; batch++)
        {
            var skipped = _skip;
            var count = await PushBatchAsync(deviceId, ct);
            // Stops early when a batch finds nothing. A batch where every row errored returns 0
            // but moves past those rows, so the same failing rows are not resent within this call.
            if (count == 0 && _skip == skipped) break;
            pushed += count;
        }

        if (pushed > 0)
            logger.LogInformation("Pushed {Count} coupon(s) to cloud CouponMirror.", pushed);

        return pushed;
    }

    private async Task<int> PushBatchAsync(Guid deviceId, CancellationToken ct)
    {
        // Selects rows that are unsynced, not currently Sending, and either offline or past
        // Pending, oldest first by IssuedAtUnix so Skip walks the same order in every batch.
        var rows = await db.Coupons
            .Include(x => x.Lines)
            .Include(x => x.Payments)
            .Include(x => x.TaxGroups)
            .Where(x => x.CloudSyncedAt == null)
            .Where(x => x.TransmitStatus != TransmitStatus.Sending)
            .Where(x => x.IsOffline || x.TransmitStatus != TransmitStatus.Pending)
            .OrderBy(x => x.IssuedAtUnix)
            .Skip(_skip)
            .Take(50)
            .ToListAsync(ct);

        if (rows.Count == 0) return 0;

        var request = new CloudCouponIngestRequest(deviceId, rows.Select(ToIngest).ToList());

        var response = await cloud.IngestCouponsAsync(request, ct);

        var erroredSuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var err in response.Errors ?? [])
        {
            // The coupon id is taken as the text before the first colon; an error without a colon
            // yields the whole trimmed string, and empty ids are ignored. Matching against Nuikf
            // is case-insensitive.
            var suid = err.Split(':', 2)[0].Trim();
            if (suid.Length > 0) erroredSuids.Add(suid);
        }

        var now = DateTimeOffset.UtcNow;
        var marked = 0;
        foreach (var row in rows)
        {
            // Rows named in an error keep a null CloudSyncedAt and are retried in a later call.
            if (erroredSuids.Contains(row.Nuikf)) continue;
            row.CloudSyncedAt = now;
            marked++;
        }

        // One SaveChanges persists all stamps of the batch; if it throws, _skip is not advanced.
        await db.SaveChangesAsync(ct);
        // Example: 50 rows with 3 errored gives marked 47 and _skip grows by 3, so the next batch
        // starts past those 3 still-unsynced rows.
        _skip += rows.Count - marked;
        return marked;
    }

    private static CloudCouponIngestItem ToIngest(Coupon x) => new(
        CouponNumber: x.CouponNumber,
        Nuikf: x.Nuikf,
        Type: x.Type.ToString(),
        IssuedAt: x.IssuedAt.ToUniversalTime(),
        IssuedAtUnix: x.IssuedAtUnix,
        TotalMinor: x.TotalMinor,
        TotalTaxMinor: x.TotalTaxMinor,
        TotalNoTaxMinor: x.TotalNoTaxMinor,
        TotalDiscountMinor: x.TotalDiscountMinor,
        TotalDiscountLabel: x.TotalDiscountLabel,
        IsOffline: x.IsOffline,
        AtkSyncStatus: MapAtkStatus(x.TransmitStatus),
        AtkTransactionId: x.AtkTransactionId,
        ReferenceCouponNumber: x.ReferenceCouponNumber,
        CancelReason: x.CancelReason,
        FreeText: x.FreeText,
        PosCouponBase64: x.PosCouponBase64,
        SignatureBase64: x.SignatureBase64,
        Lines: x.Lines
            .OrderBy(l => l.LineNo)
            .Select(l => new CloudCouponLineIngest(
                l.LineNo, l.Name, l.UnitCode, l.Quantity, l.UnitPriceMinor,
                l.LineTotalMinor, l.VatLetter, l.CategoryCode, l.DiscountLabel, l.DiscountMinor))
            .ToList(),
        Payments: x.Payments
            .Select(p => new CloudCouponPaymentIngest(p.Method.ToString(), p.AmountMinor))
            .ToList(),
        TaxGroups: x.TaxGroups
            .Select(t => new CloudCouponTaxGroupIngest(t.VatLetter, t.TotalForTaxMinor, t.TotalTaxMinor))
            .ToList());

    /// <summary>
    /// Any status other than Sent, Dead or Failed, including Pending, is reported to the cloud as
    /// "Pending".
    /// </summary>
    private static string MapAtkStatus(TransmitStatus status)
        => status switch
        {
            TransmitStatus.Sent => "Sent",
            TransmitStatus.Dead => "Dead",
            TransmitStatus.Failed => "Failed",
            _ => "Pending",
        };
}
