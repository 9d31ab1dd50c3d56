using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Stock;

/// <summary>
/// Everything that writes stock goes through here. Two jobs:
///
///   1. It maintains the projection — <c>StockBalance</c> — *and* the tamper‑evident log in the
///      same unit of work as the movement, so they are saved together.
///
///   2. It serialises writes. Two writers that each read a balance, add to it, and write the
///      result back would both read the same starting number and the second write would erase
///      the first. <see cref="LockAsync"/> is the process‑wide gate that callers hold from before
///      the first read until after SaveChangesAsync.
///
/// Costing is weighted average. The first time an item is bought the average takes the purchase
/// price; every later purchase re‑weights.
/// </summary>
public static class StockLedger
{
    // One writer. Held for the duration of a caller's database work; see LockAsync.
    static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Serialises a stock write against every other, for the duration of the caller's own database
    /// operations. Dispose releases.
    /// </summary>
    public static async Task<IDisposable> LockAsync(CancellationToken ct = default)
    {
        // If ct cancels while waiting, this throws and no Releaser exists, so there is nothing to
        // dispose.
        await Gate.WaitAsync(ct);
        return new Releaser();
    }

    sealed class Releaser : IDisposable
    {
        int _done;
        /// <summary>
        /// Exchange makes Dispose idempotent. A second Dispose must not release again, because the
        /// gate's maximum count is 1 and an extra release would throw or let two writers in.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) Gate.Release(); }
    }

    /// <summary>
    /// Write a batch of movements. The caller holds the gate and calls SaveChangesAsync to persist
    /// — this method only *tracks* the balance updates and the log rows, which is what makes the
    /// projection and the log exist together or not at all.
    ///
    /// <paramref name="now"/> is passed in, never read from the clock here.
    /// </summary>
    public static async Task<IReadOnlyList<StockMovement>> AppendAsync(
        TelradorDbContext db, IReadOnlyList<NewStockMovement> moves, DateTimeOffset now,
        CancellationToken ct = default)
    {
        // An empty batch neither reads nor tracks anything.
        if (moves.Count == 0) return Array.Empty<StockMovement>();

        // The chain continues from whatever is already added in this context, and otherwise
        // from disk.
        var last   = db.ChangeTracker.Entries<StockMovement>()
                       .Where(e => e.State == EntityState.Added)
                       .Select(e => e.Entity)
                       .OrderByDescending(m => m.Seq)
                       .FirstOrDefault()
                  ?? await db.StockMovements.AsNoTracking()
                             .OrderByDescending(m => m.Seq)
                             .FirstOrDefaultAsync(ct);
        // An empty log starts at Seq 0 and PrevHash "", so the first row gets Seq 1 with an empty
        // PrevHash. This is exactly what FirstBrokenSeqAsync expects.
        long  seq  = last?.Seq  ?? 0;
        string prev = last?.Hash ?? "";

        // Load the affected balances once; pending (already-added) ones take precedence so a
        // batch of several movements for the same item chains off itself.
        List<Guid> ids = [.. moves.Select(m => m.StockItemId).Distinct()];
        var balances = await db.StockBalances
            .Where(b => ids.Contains(b.StockItemId))
            .ToDictionaryAsync(b => b.StockItemId, ct);
        // A balance added by an earlier AppendAsync in this context is not on disk yet. It
        // replaces any loaded copy so that quantities keep accumulating across batches before the
        // save.
        foreach (var tracked in db.ChangeTracker.Entries<StockBalance>()
                                  .Where(e => e.State == EntityState.Added))
            balances[tracked.Entity.StockItemId] = tracked.Entity;

        var written = new List<StockMovement>(moves.Count);
        foreach (var m in moves)
        {
            if (!balances.TryGetValue(m.StockItemId, out var b))
            {
                // The first movement for an item creates its balance at zero quantity and zero
                // average.
                b = new StockBalance { StockItemId = m.StockItemId, BusinessId = m.BusinessId };
                db.StockBalances.Add(b);
                balances[m.StockItemId] = b;
            }

            // Cost recorded on the movement: a purchase carries its own; everything else costs at
            // the running average.
            long unit = m.PurchaseUnitCostMinor ?? b.AvgCostMinor;

            // The average must be computed from the quantity before this movement, so it comes
            // before the quantity update.
            b.AvgCostMinor = NextAverage(b.QuantityMilli, b.AvgCostMinor, m.QuantityMilli, m.PurchaseUnitCostMinor);
            b.QuantityMilli += m.QuantityMilli;

            var row = new StockMovement
            {
                Seq = ++seq,
                BusinessId = m.BusinessId,
                StockItemId = m.StockItemId,
                Type = m.Type,
                QuantityMilli = m.QuantityMilli,
                UnitCostMinor = unit,
                CostBasis = m.CostBasis,
                OccurredAt = m.OccurredAt,
                CreatedAt = now,
                OperatorId = m.OperatorId,
                CouponId = m.CouponId,
                CouponLineId = m.CouponLineId,
                PurchaseInvoiceLineId = m.PurchaseInvoiceLineId,
                ReversesMovementId = m.ReversesMovementId,
                Reason = m.Reason,
                PrevHash = prev,
            };
            // Every field that HashOf reads, including Id and PrevHash, must be final by this
            // point. Setting one later would make the stored hash disagree with a recomputed one.
            row.Hash = HashOf(row);
            prev     = row.Hash;

            // LastSeq records the newest movement folded into this balance.
            b.LastSeq   = row.Seq;
            b.UpdatedAt = now;

            db.StockMovements.Add(row);
            written.Add(row);

            // The lot follows the movement.
            await StockLots.ApplyAsync(db, row, m, now, ct);
        }
        return written;
    }

    /// <summary>
    /// Weighted‑average cost. Returns <paramref name="avgMinor"/> unchanged when the cost is
    /// unknown. A positive delta re‑weights (or takes the cost outright from an empty balance);
    /// a negative delta with a known cost removes those units at that cost while units remain.
    /// </summary>
    public static long NextAverage(long qtyMilli, long avgMinor, long deltaMilli, long? purchaseCostMinor)
    {
        if (purchaseCostMinor is not { } cost) return avgMinor;

        if (deltaMilli > 0)
        {
            // From an empty or negative balance, the old average means nothing, so the purchase
            // cost is taken outright.
            if (qtyMilli <= 0) return cost;
            decimal total = (decimal)qtyMilli * avgMinor + (decimal)deltaMilli * cost;
            // Example: 2000 milli at 100, then buy 1000 milli at 130. (200000 + 130000) / 3000 =
            // 110.
            return (long)Math.Round(total / (qtyMilli + deltaMilli), MidpointRounding.AwayFromZero);
        }

        // If nothing would remain, or the remaining value is not positive, the average stays.
        long after = qtyMilli + deltaMilli;
        // If nothing remains, dividing by after would divide by zero or go negative, so the
        // average is kept.
        if (after <= 0 || qtyMilli <= 0) return avgMinor;
        decimal numerator = (decimal)qtyMilli * avgMinor + (decimal)deltaMilli * cost;
        // Example: 3000 milli at 110, then remove 1000 milli at 130. (330000 - 130000) / 2000 =
        // 100.
        return numerator <= 0 ? avgMinor : (long)Math.Round(numerator / after, MidpointRounding.AwayFromZero);
    }

    // Join the fields below with '|', UTF‑8 encode, SHA‑256, lower‑case hex.
    //
    //   Numbers are invariant-culture decimals, Guids are 32 lower‑hex without dashes, absent
    //   optional values are empty strings, and occurredAt is Unix ms, not an ISO string.
    public static string HashOf(StockMovement m)
    {
        // The field order and the formatting are part of every stored hash. Any change here makes
        // every existing row fail FirstBrokenSeqAsync.
        string body = string.Join('|',
            m.Seq.ToString(CultureInfo.InvariantCulture),
            m.PrevHash,
            m.Id.ToString("N"),
            m.BusinessId.ToString("N"),
            m.StockItemId.ToString("N"),
            m.Type,
            m.QuantityMilli.ToString(CultureInfo.InvariantCulture),
            m.UnitCostMinor.ToString(CultureInfo.InvariantCulture),
            m.CostBasis ?? "",
            // OCCURRED time, not created‑at.
            m.OccurredAt.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            m.OperatorId?.ToString("N") ?? "",
            m.CouponId?.ToString("N")   ?? "",
            m.CouponLineId?.ToString("N") ?? "",
            m.PurchaseInvoiceLineId?.ToString("N") ?? "",
            m.ReversesMovementId?.ToString("N") ?? "",
            m.Reason ?? "");

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(body));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Recomputes the chain from the start and returns the first Seq that doesn't link — or null
    /// if the log is intact. Read‑only: nothing is flagged in the database.
    /// </summary>
    public static async Task<long?> FirstBrokenSeqAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        string prev = "";
        long expected = 1;
        await foreach (var m in db.StockMovements.AsNoTracking().OrderBy(m => m.Seq).AsAsyncEnumerable().WithCancellation(ct))
        {
            // This catches a gap or repeat in Seq, a wrong back-link, or a row whose content no
            // longer matches its hash. The Seq reported is the first such row.
            if (m.Seq != expected || m.PrevHash != prev || HashOf(m) != m.Hash) return m.Seq;
            // The next row must link to the hash as stored, which this row has just been shown to
            // match.
            prev = m.Hash!;
            expected++;
        }
        return null;
    }

    /// <summary>
    /// Rebuilds the projection from the log. Not a normal path — there for the day the two are
    /// suspected of disagreeing.
    /// </summary>
    public static async Task RebuildBalancesAsync(TelradorDbContext db, DateTimeOffset now, CancellationToken ct = default)
    {
        // ExecuteDeleteAsync runs at once, not at SaveChangesAsync. From here until the save
        // below, the table has no balances.
        await db.StockBalances.ExecuteDeleteAsync(ct);
        // Balances still tracked from before the delete would collide with the new ones added
        // below, so they are detached.
        foreach (var e in db.ChangeTracker.Entries<StockBalance>().ToList()) e.State = EntityState.Detached;

        var balances = new Dictionary<Guid, StockBalance>();
        await foreach (var m in db.StockMovements.AsNoTracking().OrderBy(m => m.Seq).AsAsyncEnumerable().WithCancellation(ct))
        {
            if (!balances.TryGetValue(m.StockItemId, out var b))
                balances[m.StockItemId] = b = new StockBalance { StockItemId = m.StockItemId, BusinessId = m.BusinessId };

            // Only purchase types feed their unit cost into the average. Every other type leaves
            // the average as it is, as it does when PurchaseUnitCostMinor is null in AppendAsync.
            long? cost = m.Type is "Purchase" or "PurchaseCancel" ? m.UnitCostMinor : null;
            b.AvgCostMinor = NextAverage(b.QuantityMilli, b.AvgCostMinor, m.QuantityMilli, cost);
            b.QuantityMilli += m.QuantityMilli;
            b.LastSeq   = m.Seq;
            b.UpdatedAt = now;
        }
        db.StockBalances.AddRange(balances.Values);
        await db.SaveChangesAsync(ct);
    }
}
