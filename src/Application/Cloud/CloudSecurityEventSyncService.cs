namespace TelvoBex.Application.Cloud;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

using TelvoBex.Cloud;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Signing;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

// Uploads security events that have not been sent yet, in batches, and marks them as sent.
public sealed class CloudSecurityEventSyncService(ICloudClient cloud, IFiscalKeyStore keys, TelradorDbContext db, ITelradorClock clock, IOptions<CloudOptions> options) : ICloudSecurityEventSyncService
{
    private const int BatchSize = 100;

    public async Task<int> PushPendingAsync(CancellationToken ct = default)
    {
        // Without cloud configuration or a registered device there is nowhere to send to.
        if (!options.Value.IsConfigured) return 0;

        var deviceId = keys.ReadMetadata()?.CloudDeviceId;
        if (deviceId is null) return 0;

        var pushed = 0;
        while (true)
        {
            // Each batch is read again from the database, so rows marked sent in the previous pass
            // are no longer included. Ordering by Id makes the batches stable.
            var batch = await db.SecurityEvents.Where(x => x.SentAt == null).OrderBy(x => x.Id).Take(BatchSize).ToListAsync(ct);
            if (batch.Count == 0) return pushed;

            // If the upload throws, nothing is marked and the same rows are sent again on the next
            // call. After a partial run, the earlier batches stay saved as sent.
            await cloud.SendSecurityEventsAsync(deviceId.Value, [.. batch.Select(x => new CloudSecurityEvent(x.Id, x.Kind, x.OperatorCode, x.MachineName, x.OccurredAt))], ct);

            var now = clock.UtcNow;
            foreach (var e in batch) e.SentAt = now;
            // Saving after every batch keeps a later failure from resending the batches that were
            // already accepted.
            await db.SaveChangesAsync(ct);
            pushed += batch.Count;
        }
    }
}
