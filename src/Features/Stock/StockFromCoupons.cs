using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Enums;
using TelvoBex.Features.Accounting;
using TelvoBex.Features.Modules;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Stock;

/// <summary>
/// Books issued coupons into the stock ledger: a sale takes the goods out, a cancellation or a
/// return brings them back. Each coupon is booked once, marked by its <see cref="StockCouponPost"/>
/// row. Coupons that existed before the stock started, and reprints, are marked without movements.
/// </summary>
public sealed class StockFromCoupons(TelradorDbContext db, ITelradorClock clock)
{
    public async Task PostPendingAsync(CancellationToken ct = default)
    {
        // The first pass starts the stock and counts the coupons issued until then.
        await AccountingBootstrap.EnsureStockStartedAsync(db, ct);
        var state = await db.StockState.AsNoTracking().OrderBy(s => s.Id).FirstAsync(ct);

        // Held from the read of the pending coupons to the save, so two passes never book the
        // same coupon.
        using var serial = await StockLedger.LockAsync(ct);
        var pending = await db.Coupons.AsNoTracking()
            .Where(c => !db.StockCouponPosts.Any(p => p.CouponId == c.Id))
            .Include(c => c.Lines)
            .ToListAsync(ct);
        if (pending.Count == 0) return;

        var before = await BeforeStartAsync(state.CouponsBefore, ct);
        var now = clock.UtcNow;
        await StockService.EnsureItemsAsync(db, now, ct);
        var items = await db.StockItems.AsNoTracking().Where(i => i.ArticleId != null).ToListAsync(ct);
        var split = await StockSplit.LoadAsync(db, StockService.Keepers(items), ct);

        var moves = new List<NewStockMovement>();
        foreach (var c in pending.OrderBy(c => c.IssuedAtUnix).ThenBy(c => c.CouponNumber))
        {
            db.StockCouponPosts.Add(new StockCouponPost { CouponId = c.Id, PostedAt = now });
            if (before.Contains(c.Id) || c.IsCopy) continue;

            var (type, sign) = c.Type switch
            {
                FiscalCouponType.Sale => (StockMovementTypes.Sale, -1),
                FiscalCouponType.Cancel => (StockMovementTypes.Cancel, 1),
                FiscalCouponType.Return => (StockMovementTypes.Return, 1),
                _ => (null, 0),
            };
            if (type is null) continue;

            foreach (var line in c.Lines.Where(l => l.ArticleId != null).OrderBy(l => l.LineNo))
            {
                var milli = Math.Abs((long)Math.Round((decimal)line.Quantity * 1000m, MidpointRounding.AwayFromZero));
                foreach (var part in split.Parts(line.ArticleId!.Value, milli))
                {
                    moves.Add(new NewStockMovement(c.BusinessId, part.Item.Id, type, sign * Math.Abs(part.Milli), c.IssuedAt,
                        c.OperatorId, CouponId: c.Id, CouponLineId: line.Id, Reason: c.CouponNumber.ToString()));
                }
            }
        }

        await using var tx = await db.Database.BeginTransactionAsync(ct);
        await StockLedger.AppendAsync(db, moves, now, ct);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// The still unmarked coupons among the first <paramref name="count"/> ever stored (insertion
    /// order), i.e. those that existed when the stock started.
    /// </summary>
    async Task<HashSet<Guid>> BeforeStartAsync(long count, CancellationToken ct)
    {
        if (count <= 0) return [];
        var offset = count - 1;
        var ids = await db.Database.SqlQuery<Guid>($"""
            SELECT "Id" AS "Value" FROM "Coupons"
            WHERE rowid <= (SELECT rowid FROM "Coupons" ORDER BY rowid LIMIT 1 OFFSET {offset})
              AND "Id" NOT IN (SELECT "CouponId" FROM "StockCouponPosts")
            """).ToListAsync(ct);
        return [.. ids];
    }
}

/// <summary>Books new coupons into stock every minute while the stock module is on.</summary>
public sealed class StockFromCouponsHostedService(IServiceScopeFactory scopes, ILogger<StockFromCouponsHostedService> logger) : BackgroundService
{
    public static readonly TimeSpan Every = TimeSpan.FromSeconds(60);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Let the host settle (database patches, first requests) before the first pass.
            await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    using var scope = scopes.CreateScope();
                    if (await scope.ServiceProvider.GetRequiredService<ModuleState>().IsOnAsync("stock", stoppingToken))
                        await scope.ServiceProvider.GetRequiredService<StockFromCoupons>().PostPendingAsync(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The coupons stay unmarked and are booked on a later pass.
                    logger.LogWarning("Coupons not booked into stock: {Reason}", ex.GetBaseException().Message);
                }

                await Task.Delay(Every, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
