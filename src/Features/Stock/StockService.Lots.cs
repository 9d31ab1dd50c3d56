/*
 * Lists lots with their days to expiry, creates or edits lots, reports ledger integrity, and holds
 * RefreshAsync. LotsAsync stores and compares expiry dates as yyyy-MM-dd strings, which sort in
 * the same order as the dates. SetLotAsync either renames and re-dates an existing lot, or carves
 * a new lot out of the stock not yet assigned to any lot, then returns that lot through LotsAsync.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Stock;

public sealed partial class StockService
{
    /// <summary>Lotet e artikujve me sasinë, nga skadenca më e hershme. <paramref name="all"/> merr edhe
    /// lotet e shterura.</summary>
    public async Task<IReadOnlyList<StockLotDto>> LotsAsync(Guid? itemId, int? expiringWithinDays, bool all, CancellationToken ct = default)
    {
        var q = db.Set<StockLot>().AsNoTracking().AsQueryable();
        if (itemId is { } one) q = q.Where(l => l.StockItemId == one);
        if (!all) q = q.Where(l => l.QuantityMilli > 0);
        // "Today" is the local date from the clock, not the UTC date.
        var today = clock.ToLocal(clock.UtcNow);
        var todayKey = DateOnly.FromDateTime(today.DateTime);
        if (expiringWithinDays is { } window)
        {
            var until = todayKey.AddDays(window).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // An ordinal-style string comparison works because every stored expiry has the fixed
            // yyyy-MM-dd shape. A window of 0 keeps lots expiring today and every expired lot.
            q = q.Where(l => l.ExpiryDate != null && string.Compare(l.ExpiryDate, until) <= 0);
        }
        var lots = await q.ToListAsync(ct);
        var ids = lots.Select(l => l.StockItemId).Distinct().ToList();
        var items = await db.StockItems.AsNoTracking().Where(i => ids.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);
        // Lots whose item row is missing are dropped. Lots without an expiry sort last.
        return lots.Where(l => items.ContainsKey(l.StockItemId))
            .OrderBy(l => l.ExpiryDate ?? "9999-12-31").ThenBy(l => items[l.StockItemId].Name)
            .Select(l => new StockLotDto(l.Id, l.StockItemId, items[l.StockItemId].ArticleId, items[l.StockItemId].Name,
                items[l.StockItemId].UnitCode, l.LotNo, l.ExpiryDate, FromMilli(l.QuantityMilli),
                l.ExpiryDate is { } d && DateOnly.TryParseExact(d, "yyyy-MM-dd", out var ed)
                    ? ed.DayNumber - todayKey.DayNumber : (int?)null))
            .ToList();
    }

    /// <summary>Ndryshon numrin dhe afatin e një loti ekzistues, ose cakton një lot të ri mbi sasinë që s'ka ende lot.</summary>
    public async Task<StockLotDto?> SetLotAsync(Guid itemId, SetStockLotRequest request, Guid? operatorId, CancellationToken ct = default)
    {
        var item = await db.StockItems.AsNoTracking().FirstOrDefaultAsync(i => i.Id == itemId, ct);
        if (item is null) return null;
        // A blank lot number becomes null. At least one of lot number and expiry must remain.
        var lotNo = string.IsNullOrWhiteSpace(request.LotNo) ? null : request.LotNo.Trim();
        if (lotNo is not null && lotNo.Length > 60) throw new ArgumentException("Loti ka deri në 60 shenja.");
        var expiry = ExpiryOrNull(request.ExpiryDate);
        if (lotNo is null && expiry is null) throw new ArgumentException("Shkruani lotin ose afatin.");
        var now = clock.UtcNow;
        StockLot lot;
        if (request.LotId is { } lotId)
        {
            // The lot must belong to this item, otherwise the call throws.
            lot = await db.Set<StockLot>().FirstOrDefaultAsync(l => l.Id == lotId && l.StockItemId == itemId, ct)
                ?? throw new ArgumentException("Loti nuk u gjet.");
            // The audit row is built before the lot changes, so it records the old and new values.
            db.AuditLogs.Add(Audit(LotAction, item, $"loti={lot.LotNo}->{lotNo};afati={lot.ExpiryDate}->{expiry}", operatorId, now));
            lot.LotNo = lotNo; lot.ExpiryDate = expiry; lot.UpdatedAt = now;
        }
        else
        {
            // A new lot needs a positive quantity.
            if (request.Quantity is not > 0) throw new ArgumentException("Shkruani sasinë e këtij loti.");
            var milli = ToMilli(request.Quantity.Value);
            // The ledger lock keeps the balance and the lots' total consistent while they are
            // read and the new lot is saved.
            using var serial = await StockLedger.LockAsync(ct);
            var balance = await db.StockBalances.AsNoTracking().FirstOrDefaultAsync(b => b.StockItemId == itemId, ct);
            var inStock = balance?.QuantityMilli ?? 0;
            var assigned = await db.Set<StockLot>().Where(l => l.StockItemId == itemId).SumAsync(l => l.QuantityMilli, ct);
            // Example: a balance of 10 000 with 7 000 already in lots allows at most 3 000 more.
            // The message shows the free amount, never below 0.
            if (milli > inStock - assigned)
                throw new ArgumentException("Në stok pa lot janë vetëm " + Fmt(Math.Max(0, inStock - assigned)) + ".");
            lot = new StockLot { BusinessId = item.BusinessId, StockItemId = itemId, LotNo = lotNo, ExpiryDate = expiry,
                QuantityMilli = milli, CreatedAt = now, UpdatedAt = now };
            db.Set<StockLot>().Add(lot);
            db.Set<StockLotMove>().Add(new StockLotMove { LotId = lot.Id, QuantityMilli = milli, CreatedAt = now });
            db.AuditLogs.Add(Audit(LotAction, item, $"loti={lotNo};afati={expiry};sasia={Fmt(milli)}", operatorId, now));
            await db.SaveChangesAsync(ct);
        }
        await db.SaveChangesAsync(ct);
        // The lots are read with all: true so that an emptied lot is still returned.
        return (await LotsAsync(itemId, null, all: true, ct)).FirstOrDefault(l => l.Id == lot.Id);
    }

    /// <summary>Integriteti i zinxhirit të lëvizjeve, numri i tyre dhe nisja e stokut.</summary>
    public async Task<StockIntegrityDto> IntegrityAsync(CancellationToken ct = default)
    {
        // A null result means no broken sequence was found.
        var broken = await StockLedger.FirstBrokenSeqAsync(db, ct);
        var count = await db.StockMovements.LongCountAsync(ct);
        var state = await db.StockState.AsNoTracking().OrderBy(s => s.Id).FirstOrDefaultAsync(ct);
        // With no state row, the start time falls back to the current time.
        return new StockIntegrityDto(broken is null, broken, count, state?.StartedAt ?? clock.UtcNow);
    }

    /// <summary>Krijon artikujt e rinj të stokut dhe regjistron lëvizjet e pritura nga kuponët.</summary>
    private async Task RefreshAsync(CancellationToken ct)
    {
        // Items are created before coupons are posted.
        await EnsureItemsAsync(db, clock.UtcNow, ct);
        await coupons.PostPendingAsync(ct);
    }
}
