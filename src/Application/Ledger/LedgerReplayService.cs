using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using TelvoBex.Application.Coupons;
using TelvoBex.Domain.Entities;
using TelvoBex.Domain.Enums;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Application.Ledger;

/// <summary>
/// Puts the coupon ledger back into <c>telrador.db</c>: coupons the ledger holds but the database lacks
/// are replayed (those without a recorded transmission get a pending outbox row so the worker sends
/// them to ATK), and coupons in the database that the ledger lacks are appended to the ledger.
/// <para>
/// The service only ever <b>inserts</b> — every coupon row that is already there is left exactly as
/// it is. Idempotent: nothing missing → 0.
/// </para>
/// </summary>
public sealed class LedgerReplayService
{
    private readonly TelradorDbContext db;
    private readonly ICouponLedger ledger;
    private readonly ITelradorClock clock;
    private readonly ILogger<LedgerReplayService> logger;

    /// <summary>Audit action for the startup replay.</summary>
    public const string ReplayAction = "Integrity.LedgerReplayed";

    /// <summary>Audit action for one replayed coupon.</summary>
    public const string CouponReplayAction = "Coupon.Replayed";

    /// <summary>Audit action for coupons issued before the ledger was switched on.</summary>
    public const string BackfillAction = "Integrity.LedgerBackfilled";

    public LedgerReplayService(TelradorDbContext db, ICouponLedger ledger, ITelradorClock clock,
        ILogger<LedgerReplayService> logger)
    {
        this.db = db;
        this.ledger = ledger;
        this.clock = clock;
        this.logger = logger;
    }

    public async Task<LedgerReconcileResult> ReconcileAsync(CancellationToken ct = default)
    {
        // With the ledger off, nothing is read or written and all counts are zero.
        if (!ledger.Enabled) return new LedgerReconcileResult(0, 0, false, 0, 0);

        var contents = ledger.ReadAll();
        // A sealed ledger that cannot be opened stops both passes, so no coupon is replayed and
        // nothing is backfilled. The result reports locked=true.
        if (contents.Locked)
        {
            logger.LogError("Coupon ledger is sealed with a key this machine does not have; nothing replayed. Import it with the recovery key.");
            return new LedgerReconcileResult(0, 0, true, 0, 0);
        }

        // Coupon numbers already present.
        var rows = await db.Coupons.AsNoTracking()
            .Select(c => new { c.Id, c.CouponNumber }).ToListAsync(ct);
        // The set covers both passes. Pass 1 skips coupon numbers found here, and pass 2 reuses
        // the same rows, so coupons replayed in pass 1 are never backfilled.
        var inDb = rows.Select(x => x.CouponNumber).ToHashSet();

        // ---- 1. Replay coupons missing from telrador.db ----
        var missing = contents.Coupons.Where(c => !inDb.Contains(c.CouponNumber)).ToList();
        var replayed = 0;
        ulong from = 0, to = 0;
        if (missing.Count > 0)
        {
            // Referenced business, branch, device and operator rows are saved first, so the coupon
            // inserts below find their parents.
            await EnsureContextAsync(contents.Contexts, ct);

            var articleIds = (await db.Articles.AsNoTracking().Select(a => a.Id).ToListAsync(ct)).ToHashSet();
            var now = clock.UtcNow;
            foreach (var l in missing)
            {
                contents.Transmits.TryGetValue(l.CouponNumber, out var transmit);
                // A ledger entry with a transmit record comes back as already sent. Article
                // references are kept only when that article id exists locally, so a replayed line
                // never points at a missing article.
                var entity = l.ToEntity(transmit is not null, transmit, id => id is { } a && articleIds.Contains(a));
                db.Coupons.Add(entity);
                // Only coupons with no recorded transmission are queued. Queuing one that already
                // has a link would send it to ATK a second time.
                if (transmit is null)
                    db.OutboxItems.Add(new OutboxItem
                    {
                        CouponId = entity.Id,
                        Status = TransmitStatus.Pending,
                        Attempts = 0,
                        CreatedAt = entity.IssuedAt,
                        LastError = "Rikthyer nga regjistri i kuponëve; pret dërgimin te ATK."
                    });
                db.AuditLogs.Add(new AuditLog
                {
                    OperatorId = entity.OperatorId,
                    Action = CouponReplayAction,
                    EntityType = nameof(Coupon),
                    EntityId = entity.Id.ToString(),
                    Details = l.AuditPayload,
                    At = now
                });

                replayed++;
                // 0 stands for "no coupon seen yet", so the first replayed number seeds the lower
                // bound; e.g. replaying 17, 12, 20 gives from=12, to=20. If nothing is replayed,
                // both stay 0.
                from = from == 0 ? l.CouponNumber : Math.Min(from, l.CouponNumber);
                to = Math.Max(to, l.CouponNumber);
            }

            db.AuditLogs.Add(new AuditLog
            {
                Action = ReplayAction,
                EntityType = "CouponLedger",
                Details = $"replayed={replayed}|from={from}|to={to}" +
                          $"|transmitted={missing.Count(c => contents.Transmits.ContainsKey(c.CouponNumber))}" +
                          $"|kuponeNeBaze={rows.Count}",
                // Ticks after the per-coupon rows so the timeline reads in issue order.
                At = now.AddTicks(1)
            });
            // One save covers every replayed coupon, outbox row and audit row, so a failure leaves
            // none of this pass's inserts behind.
            await db.SaveChangesAsync(ct);
            logger.LogWarning("Coupon ledger: {Count} coupon(s) ({From}–{To}) put back into telrador.db.",
                replayed, from, to);
        }

        // ---- 2. Backfill coupons issued before the ledger existed / was switched on ----
        var inLedger = contents.Coupons.Select(c => c.CouponNumber).ToHashSet();
        // These are coupons present in telrador.db but absent from the ledger; only their ids were
        // loaded above. The full graph is fetched next because the append needs lines, payments,
        // tax groups and context.
        var backfillIds = rows
            .Where(x => !inLedger.Contains(x.CouponNumber)).Select(x => x.Id).ToList();
        var backfilled = 0;
        if (backfillIds.Count > 0)
        {
            var batch = await db.Coupons.AsNoTracking()
                .Where(c => backfillIds.Contains(c.Id))
                .Include(c => c.Lines).Include(c => c.Payments).Include(c => c.TaxGroups)
                .Include(c => c.Branch).ThenInclude(b => b.Business).Include(c => c.PosDevice)
                .Include(c => c.Operator)
                .ToListAsync(ct);
            // Appends run in ascending coupon number order, so a break leaves the ledger holding a
            // contiguous prefix of the pre-ledger coupons rather than a scattered subset.
            foreach (var c in batch.OrderBy(c => c.CouponNumber))
            {
                // Stop at the first failed append; the rest is retried on the next start.
                if (!ledger.AppendCoupon(c, AuditCouponPayload.From(c, clock)).PrimaryOk) break;
                if (c.TransmitStatus == TransmitStatus.Sent) ledger.AppendTransmit(c);
                backfilled++;
            }
            // A backfill audit row is written only when at least one append went through. A run
            // whose first append fails leaves no audit trace.
            if (backfilled > 0)
            {
                logger.LogInformation("Coupon ledger: {Count} existing coupon(s) appended.", backfilled);
                db.AuditLogs.Add(new AuditLog
                {
                    Action = BackfillAction,
                    EntityType = "CouponLedger",
                    Details = $"backfilled={backfilled}|neRegjister={contents.Coupons.Count}",
                    At = clock.UtcNow
                });
                await db.SaveChangesAsync(ct);
            }
        }

        // from and to describe pass 1 only; backfilled coupons do not widen that range.
        return new LedgerReconcileResult(replayed, backfilled, false, from, to);
    }

    /// <summary>
    /// Makes sure the business, branch, POS device and operator rows that replayed coupons
    /// reference exist, adding the ones that are missing.
    /// </summary>
    private async Task EnsureContextAsync(IReadOnlyList<LedgerContext> contexts, CancellationToken ct)
    {
        foreach (var ctx in contexts)
        {
            // Existing rows are only checked for by id and are never overwritten, even when the
            // ledger copy differs.
            if (!await db.Businesses.AnyAsync(b => b.Id == ctx.Business.Id, ct))
                db.Businesses.Add(new Business
                {
                    Id = ctx.Business.Id, Nui = ctx.Business.Nui, Name = ctx.Business.Name,
                    VatNumber = ctx.Business.VatNumber, IsVatPayer = ctx.Business.IsVatPayer,
                    Address = ctx.Business.Address, City = ctx.Business.City, Phone = ctx.Business.Phone
                });
            if (!await db.Branches.AnyAsync(b => b.Id == ctx.Branch.Id, ct))
                db.Branches.Add(new Branch
                {
                    Id = ctx.Branch.Id, BusinessId = ctx.Branch.BusinessId, AtkBranchId = ctx.Branch.AtkBranchId,
                    Name = ctx.Branch.Name, Address = ctx.Branch.Address, City = ctx.Branch.City, Phone = ctx.Branch.Phone
                });
            if (!await db.PosDevices.AnyAsync(p => p.Id == ctx.Pos.Id, ct))
                db.PosDevices.Add(new PosDevice
                {
                    Id = ctx.Pos.Id, BranchId = ctx.Pos.BranchId, AtkPosId = ctx.Pos.AtkPosId,
                    ApplicationId = ctx.Pos.ApplicationId, Label = ctx.Pos.Label,
                    TelradorIdentifier = ctx.Pos.TelradorIdentifier, PrivateKeyPath = ctx.Pos.PrivateKeyPath,
                    CertificatePath = ctx.Pos.CertificatePath
                });
            foreach (var op in ctx.Operators)
                if (!await db.Operators.AnyAsync(o => o.Id == op.Id, ct))
                    db.Operators.Add(new Operator
                    {
                        Id = op.Id, BusinessId = op.BusinessId, Code = op.Code, Name = op.Name,
                        Role = op.Role, PinHash = op.PinHash, IsActive = op.IsActive, MustChangePin = false
                    });
            // Saving per context means a later context's existence checks see rows added by an
            // earlier one, so a business or operator shared by two contexts is added only once.
            await db.SaveChangesAsync(ct);
        }
    }
}
