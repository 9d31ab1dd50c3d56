/*
 * Keeps a database queue of signed coupons and drives their submission to ATK, one at a time in
 * issue order. A flush first repairs the queue: it resets rows left mid-send and adds rows for
 * signed coupons that have none. It then sends due items oldest first, recording each outcome on
 * both the queue row and its coupon, and stops at the first unreachable response. Flushes and
 * repairs share one process-wide lock. A manual requeue resets a coupon to pending and then runs a
 * flush itself.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelvoBex.Application.Cloud;
using TelvoBex.Application.Ledger;
using TelvoBex.Application.Outages;
using TelvoBex.Atk;
using TelvoBex.Atk.Models;
using TelvoBex.Domain.Entities;
using TelvoBex.Domain.Enums;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Application.Outbox;

/// <summary>
/// Sends the signed coupons that couldn't reach ATK at issue time.
/// </summary>
public sealed class OutboxService : IOutboxService
{
    /// <summary>
    /// Static, so every instance in the process shares it. A flush and a repair, or two flushes
    /// from different scopes, never run at once.
    /// </summary>
    private static readonly SemaphoreSlim Mutex = new(1, 1);
    /// <summary>
    /// Age a coupon without a queue row must reach before the repair pass queues it. Younger
    /// coupons are skipped and picked up by a later pass.
    /// </summary>
    private static readonly TimeSpan FirstSendWindow = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Public, so other code can refer to this audit action by the same string.
    /// </summary>
    public const string QueueRepairedAction = "Coupon.QueueRepaired";

    private readonly TelradorDbContext db;
    private readonly IAtkClient atk;
    private readonly ITelradorClock clock;
    private readonly AtkRuntimeState runtime;
    private readonly ICloudCouponSyncService cloudCoupons;
    private readonly ITechnicalOutageService outages;
    private readonly OutboxSignal signal;
    private readonly ICouponLedger ledger;
    private readonly ILogger<OutboxService> logger;

    public OutboxService(
        TelradorDbContext db,
        IAtkClient atk,
        ITelradorClock clock,
        AtkRuntimeState runtime,
        ICloudCouponSyncService cloudCoupons,
        ITechnicalOutageService outages,
        OutboxSignal signal,
        ICouponLedger ledger,
        ILogger<OutboxService> logger)
    {
        this.db = db;
        this.atk = atk;
        this.clock = clock;
        this.runtime = runtime;
        this.cloudCoupons = cloudCoupons;
        this.outages = outages;
        this.signal = signal;
        this.ledger = ledger;
        this.logger = logger;
    }

    /// <summary>
    /// Counts only Pending and Failed rows. Sending and Dead rows are not counted.
    /// </summary>
    public async Task<OutboxStatusDto> GetStatusAsync(CancellationToken ct = default)
    {
        var pending = await db.OutboxItems.CountAsync(
            x => x.Status == TransmitStatus.Pending || x.Status == TransmitStatus.Failed, ct);
        return new OutboxStatusDto(pending, runtime.ForceOffline);
    }

    public async Task<OutboxFlushResultDto> FlushAsync(CancellationToken ct = default)
    {
        // Several flushes can land together and they race on the same rows, so serialize them.
        await Mutex.WaitAsync(ct);
        try
        {
            return await FlushCoreAsync(ct);
        }
        finally
        {
            Mutex.Release();
        }
    }

    /// <summary>
    /// Takes the same lock as FlushAsync, so a repair never interleaves with a flush's sends.
    /// </summary>
    public async Task RepairQueueAsync(CancellationToken ct = default)
    {
        await Mutex.WaitAsync(ct);
        try
        {
            await RepairQueueCoreAsync(ct);
        }
        finally
        {
            Mutex.Release();
        }
    }

    /// <summary>
    /// Must run under Mutex. Both public entry points acquire it before calling here.
    /// </summary>
    private async Task RepairQueueCoreAsync(CancellationToken ct)
    {
        // A row is saved as Sending before the ATK call, so a flush that stops before saving the
        // result leaves it stuck in Sending. This pass returns such rows and their coupons to
        // Pending.
        var stuckSending = await db.OutboxItems.Include(x => x.Coupon)
            .Where(x => x.Status == TransmitStatus.Sending)
            .ToListAsync(ct);
        foreach (var row in stuckSending)
        {
            row.Status = TransmitStatus.Pending;
            row.NextAttemptAt = null;
            row.Coupon.TransmitStatus = TransmitStatus.Pending;
        }

        // Coupons with a signed payload that were never sent and never queued. Coupons with a null
        // payload are skipped here, because the flush marks such rows dead anyway. Dead coupons (ATK
        // rejected them) are left out too: they are resent only through RequeueAsync.
        var orphans = await db.Coupons
            .Where(x => x.TransmitStatus != TransmitStatus.Sent
                        && x.TransmitStatus != TransmitStatus.Dead
                        && x.PosCouponBase64 != null
                        && x.SignatureBase64 != null
                        && !db.OutboxItems.Any(o => o.CouponId == x.Id))
            .ToListAsync(ct);

        if (orphans.Count > 0)
        {
            var now = clock.UtcNow;
            // Only orphans created more than FirstSendWindow ago get a row. For example, a coupon
            // created 2 minutes ago is skipped, and one created 4 minutes ago is queued.
            foreach (var orphan in orphans.Where(x => now - x.CreatedAt > FirstSendWindow))
            {
                // The new row keeps the coupon's attempt count, so backoff continues from the
                // attempts already made. CreatedAt takes the coupon's issue time.
                db.OutboxItems.Add(new OutboxItem
                {
                    CouponId = orphan.Id,
                    Status = TransmitStatus.Pending,
                    Attempts = orphan.TransmitAttempts,
                    CreatedAt = orphan.IssuedAt
                });
                db.AuditLogs.Add(new AuditLog
                {
                    OperatorId = orphan.OperatorId,
                    Action = QueueRepairedAction,
                    EntityType = "Coupon",
                    EntityId = orphan.Id.ToString(),
                    Details = $"nr={orphan.CouponNumber}|nuikf={orphan.Nuikf}",
                    At = now
                });
                logger.LogWarning("Coupon {CouponNumber} had no recorded send and no queue row; queued for ATK.", orphan.CouponNumber);
            }
        }

        // Saves only when a reset or a new row was actually added, which avoids an empty round
        // trip.
        if (db.ChangeTracker.HasChanges())
        {
            await db.SaveChangesAsync(ct);
        }
    }

    private async Task<OutboxFlushResultDto> FlushCoreAsync(CancellationToken ct)
    {
        // The repair runs first, so rows it resets or creates are eligible in this same flush.
        await RepairQueueCoreAsync(ct);
        // When ATK is forced offline, nothing is sent. The outage is noted and only the remaining
        // count is returned.
        if (runtime.ForceOffline)
        {
            var pending = await db.OutboxItems.CountAsync(
                x => x.Status == TransmitStatus.Pending || x.Status == TransmitStatus.Failed, ct);
            await outages.NoteUnreachableAsync("ATK forced offline (development).", "Forced", ct);
            return new OutboxFlushResultDto(0, 0, pending, []);
        }

        // Loads every Pending or Failed row with its coupon. Due-ness is decided in memory, not in
        // the query.
        var eligible = await db.OutboxItems
            .Include(x => x.Coupon)
            .Where(x => x.Status == TransmitStatus.Pending || x.Status == TransmitStatus.Failed)
            .ToListAsync(ct);

        var now = clock.UtcNow;

        // Keep 1:1: oldest coupons first. An item still waiting out its backoff holds the line.
        // A retry time further ahead than any backoff means the clock was set back; it doesn't block.
        var due = eligible
            .OrderBy(x => x.Coupon.IssuedAtUnix)
            .ThenBy(x => x.Coupon.CouponNumber)
            .TakeWhile(x => x.NextAttemptAt is null || x.NextAttemptAt <= now || x.NextAttemptAt > now.AddMinutes(2))
            .ToList();

        // Lists only rows that were actually handled. Rows cut off by TakeWhile or by the
        // unreachable break do not appear.
        var items = new List<OutboxFlushItemDto>(due.Count);
        var sent = 0;
        var unreachable = false;

        foreach (var row in due)
        {
            // Checked before each row, so cancellation never falls between an ATK call and saving
            // its result.
            ct.ThrowIfCancellationRequested();

            var coupon = row.Coupon;
            // A row without both parts of the signed payload cannot be sent. It is marked Dead
            // without calling ATK.
            if (string.IsNullOrWhiteSpace(coupon.PosCouponBase64) || string.IsNullOrWhiteSpace(coupon.SignatureBase64))
            {
                MarkDead(row, coupon, "Missing signed payload.");
                items.Add(ToDto(coupon, TransmitStatus.Dead, row.LastError));
                continue;
            }

            // Sending status and the incremented attempt count are saved before the call. If the
            // process stops mid-call, the row stays Sending for the repair pass.
            row.Status = TransmitStatus.Sending;
            coupon.TransmitStatus = TransmitStatus.Sending;
            row.Attempts++;
            coupon.TransmitAttempts = row.Attempts;
            await db.SaveChangesAsync(ct);

            AtkApiResult<AtkPosCouponResponse> atkResult;
            try
            {
                atkResult = await atk.SubmitPosCouponAsync(new AtkPosCouponRequest
                {
                    Details = coupon.PosCouponBase64,
                    Signature = coupon.SignatureBase64
                }, ct);
            }
            catch (Exception exception)
            {
                // An exception is turned into a failed result with status code 0 and a
                // description. It then takes the same transient-or-rejected path as an HTTP
                // failure.
                atkResult = new AtkApiResult<AtkPosCouponResponse>(false, 0, null, AtkAvailability.Describe(exception), null);
            }

            if (atkResult.Ok)
            {
                coupon.TransmitStatus = TransmitStatus.Sent;
                coupon.TransmittedAt = clock.UtcNow;
                // Data may be null even on success. In that case the transaction id and message
                // are stored as null.
                coupon.AtkTransactionId = atkResult.Data?.TryTransactionId();
                coupon.AtkMessage = atkResult.Data?.Message;
                coupon.LastTransmitError = null;
                coupon.CloudSyncedAt = null;

                row.Status = TransmitStatus.Sent;
                row.ProcessedAt = clock.UtcNow;
                row.LastError = null;
                row.NextAttemptAt = null;

                sent++;
                logger.LogInformation("Coupon {CouponNumber} sent from the queue, accepted by ATK.", coupon.CouponNumber);
                // The ledger records each accepted coupon once, at the moment it turns Sent.
                ledger.AppendTransmit(coupon);
                items.Add(ToDto(coupon, TransmitStatus.Sent, null));

                // The network is demonstrably back.
                await outages.NoteRestoredAsync(CancellationToken.None);
            }
            else if (AtkAvailability.IsTransient(atkResult.StatusCode))
            {
                // The backoff is 5·2^attempts seconds, capped at 60. Attempt 1 gives 10 s, 2 gives
                // 20 s, 3 gives 40 s, and 4 or more gives 60 s. The cap stays below the 2-minute
                // threshold that TakeWhile treats as a clock jump.
                var delay = TimeSpan.FromSeconds(Math.Min(60, 5 * Math.Pow(2, Math.Min(row.Attempts, 6))));
                row.Status = TransmitStatus.Failed;
                // Prefers the error text over the raw body. It is trimmed and cut to 500
                // characters.
                row.LastError = Truncate(atkResult.Error ?? atkResult.RawBody, 500);
                row.NextAttemptAt = clock.UtcNow.Add(delay);
                coupon.TransmitStatus = TransmitStatus.Failed;
                coupon.LastTransmitError = row.LastError;
                items.Add(ToDto(coupon, TransmitStatus.Failed, row.LastError));

                // Nobody answered. Don't hammer the rest of the queue into the same dead socket.
                unreachable = true;
                await outages.NoteUnreachableAsync(row.LastError ?? "ATK i paarritshëm", "Internet", CancellationToken.None);
            }
            else
            {
                // Any non-transient failure is a rejection, and the row goes Dead. After that only
                // RequeueAsync sends it again.
                var reason = Truncate(atkResult.Error ?? atkResult.RawBody, 500) ?? "ATK rejected coupon.";
                MarkDead(row, coupon, reason);
                logger.LogError("ATK rejected queued coupon {CouponNumber}: {Reason}", coupon.CouponNumber, reason);
                items.Add(ToDto(coupon, TransmitStatus.Dead, row.LastError));

                // ATK answered, even with a rejection, so the connection counts as restored.
                await outages.NoteRestoredAsync(CancellationToken.None);
            }

            // Uses CancellationToken.None so the outcome of a finished ATK call is saved even if
            // the caller has since cancelled.
            await db.SaveChangesAsync(CancellationToken.None);

            // The result is saved before breaking, so the failed row and its retry time persist.
            // Later rows stay untouched for the next flush.
            if (unreachable)
            {
                break;
            }
        }

        // Counted after the loop, so it includes rows that were not due, rows cut off by the
        // break, and rows that just failed.
        var still = await db.OutboxItems.CountAsync(
            x => x.Status == TransmitStatus.Pending || x.Status == TransmitStatus.Failed, ct);

        // A refund/sale that just left the queue should appear without waiting for the next heartbeat.
        try
        {
            // Push failures are logged and swallowed, so they never change the flush result.
            await cloudCoupons.PushPendingAsync(ct);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "CouponMirror push after outbox flush failed; heartbeat will retry.");
        }

        return new OutboxFlushResultDto(items.Count, sent, still, items);
    }

    /// <summary>
    /// Throws ArgumentException for an unknown id. It refuses coupons that are Sent, Sending, or
    /// lack a signed payload; Dead, Failed and Pending coupons are accepted.
    /// </summary>
    public async Task<OutboxFlushItemDto> RequeueAsync(Guid couponId, Guid? operatorId, CancellationToken ct = default)
    {
        var coupon = await db.Coupons.FirstOrDefaultAsync(x => x.Id == couponId, ct)
            ?? throw new ArgumentException("Coupon not found.");

        if (coupon.TransmitStatus == TransmitStatus.Sent)
        {
            throw new InvalidOperationException("Coupon is already accepted by ATK.");
        }

        if (coupon.TransmitStatus == TransmitStatus.Sending)
        {
            throw new InvalidOperationException("Coupon is being sent right now.");
        }

        if (string.IsNullOrWhiteSpace(coupon.PosCouponBase64) || string.IsNullOrWhiteSpace(coupon.SignatureBase64))
        {
            throw new InvalidOperationException("Coupon has no signed payload to resend.");
        }

        var previous = coupon.TransmitStatus;
        // Reuses the coupon's existing row if there is one. Otherwise it creates a row, starting
        // from the coupon's attempt count.
        var row = await db.OutboxItems.FirstOrDefaultAsync(x => x.CouponId == coupon.Id, ct);
        if (row is null)
        {
            // A coupon without a queue row gets a new one.
            row = new OutboxItem { CouponId = coupon.Id, CreatedAt = coupon.IssuedAt, Attempts = coupon.TransmitAttempts };
            db.OutboxItems.Add(row);
        }

        row.Status = TransmitStatus.Pending;
        // Clearing NextAttemptAt makes the row due at once, so it no longer holds the line in the
        // next flush.
        row.NextAttemptAt = null;
        row.ProcessedAt = null;
        coupon.TransmitStatus = TransmitStatus.Pending;

        db.AuditLogs.Add(new AuditLog
        {
            OperatorId = operatorId,
            Action = "Coupon.ResendRequested",
            EntityType = "Coupon",
            EntityId = coupon.Id.ToString(),
            Details = $"nr={coupon.CouponNumber}|statusMeparshem={previous}|gabim={coupon.LastTransmitError}",
            At = clock.UtcNow
        });

        // Saved before flushing, so the flush loads the row as Pending.
        await db.SaveChangesAsync(ct);
        logger.LogInformation("Coupon {CouponNumber} requeued for ATK (was {Previous}).", coupon.CouponNumber, previous);

        // Wake the worker, then flush right away so the caller sees the outcome.
        signal.Notify();

        // RequeueAsync does not hold Mutex itself. FlushAsync acquires it here, so the flush may
        // wait behind another running flush.
        var flushed = await FlushAsync(ct);
        // If the coupon was not processed in this flush, its current state is returned instead.
        // That happens when it is forced offline, when an older coupon blocks it, or when the loop
        // broke first. The coupon is the entity tracked by the same context, so this state
        // reflects any changes the flush made.
        return flushed.Items.FirstOrDefault(x => x.CouponId == coupon.Id) ?? ToDto(coupon, coupon.TransmitStatus, coupon.LastTransmitError);
    }

    /// <summary>
    /// Sets the final Dead state on both the row and the coupon. It also clears the coupon's cloud
    /// sync time.
    /// </summary>
    private static void MarkDead(OutboxItem row, Domain.Entities.Coupon coupon, string error)
    {
        row.Status = TransmitStatus.Dead;
        row.LastError = error;
        row.ProcessedAt = DateTimeOffset.UtcNow;
        coupon.TransmitStatus = TransmitStatus.Dead;
        coupon.LastTransmitError = error;
        coupon.CloudSyncedAt = null;
    }

    private static OutboxFlushItemDto ToDto(Domain.Entities.Coupon coupon, TransmitStatus status, string? error)
    {
        return new OutboxFlushItemDto(coupon.Id, coupon.CouponNumber, coupon.Type, status, error);
    }

    /// <summary>
    /// Null or whitespace input is returned unchanged, not as null. Other input is trimmed first,
    /// then cut to max characters.
    /// </summary>
    private static string? Truncate(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }
}
