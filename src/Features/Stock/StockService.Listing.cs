/*
 * Reads stock items and their movements and switches quantity tracking on or off. ListAsync loads
 * every item, balance and article projection once and joins them in memory. It then filters by the
 * search text and sorts by name. GetAsync builds the same DTO for one item, and SetTrackingAsync
 * returns through it. MovementsAsync returns the newest movements and fills in operator names and
 * coupon numbers with one batched query each.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Stock;

public sealed partial class StockService(TelradorDbContext db, ITelradorClock clock, StockFromCoupons coupons)
{
    /// <summary>Artikujt me gjendjen e tyre, me filtër emri, SKU-je dhe barkodi.</summary>
    public async Task<IReadOnlyList<StockItemDto>> ListAsync(string? q = null, CancellationToken ct = default)
    {
        await RefreshAsync(ct);
        // All rows are loaded and the search filter runs in memory, so the whole table is read on
        // every call.
        var items = await db.StockItems.AsNoTracking().ToListAsync(ct);
        var balances = await db.StockBalances.AsNoTracking().ToDictionaryAsync(b => b.StockItemId, ct);
        var articles = await db.Articles.AsNoTracking()
            .Select(a => new { a.Id, a.Sku, a.Barcode, a.IsActive })
            .ToDictionaryAsync(a => a.Id, ct);
        var needle = q?.Trim();
        return items.Select(i =>
            {
                balances.TryGetValue(i.Id, out var b);
                // Items without an article look up Guid.Empty. A miss leaves the SKU and barcode
                // null and the article counted as active.
                articles.TryGetValue(i.ArticleId ?? Guid.Empty, out var a);
                return ToDto(i, b, a?.Sku, a?.IsActive ?? true, a?.Barcode);
            })
            .Where(d => string.IsNullOrEmpty(needle) || d.Name.Contains(needle, StringComparison.CurrentCultureIgnoreCase)
                || (d.Sku ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase)
                || (d.Barcode ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase))
            .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Një artikull me gjendjen, SKU-në dhe statusin aktiv nga katalogu.</summary>
    public async Task<StockItemDto?> GetAsync(Guid id, CancellationToken ct = default)
    {
        var i = await db.StockItems.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (i is null) return null;
        var b = await db.StockBalances.AsNoTracking().FirstOrDefaultAsync(x => x.StockItemId == id, ct);
        // Only SKU, barcode and active flag are read from the article. An item without ArticleId
        // gets null, which ToDto treats as active.
        var a = i.ArticleId is { } aid ? await db.Articles.AsNoTracking()
            .Where(x => x.Id == aid).Select(x => new { x.Sku, x.Barcode, x.IsActive }).FirstOrDefaultAsync(ct) : null;
        return ToDto(i, b, a?.Sku, a?.IsActive ?? true, a?.Barcode);
    }

    /// <summary>Lëvizjet e një artikulli, më të rejat; <c>null</c> kur artikulli nuk ekziston.</summary>
    public async Task<IReadOnlyList<StockMovementDto>?> MovementsAsync(Guid id, int? limit, CancellationToken ct = default)
    {
        // Existence is checked before RefreshAsync, so an unknown id returns null without posting
        // coupons.
        if (!await db.StockItems.AnyAsync(i => i.Id == id, ct)) return null;
        await RefreshAsync(ct);
        // The default is 200, clamped to the range 1 to 1000. For example, 0 becomes 1 and 5000
        // becomes 1000.
        var take = Math.Clamp(limit ?? 200, 1, 1000);
        var rows = await db.StockMovements.AsNoTracking().Where(m => m.StockItemId == id)
            .OrderByDescending(m => m.Seq).Take(take).ToListAsync(ct);
        var opIds = rows.Where(r => r.OperatorId != null).Select(r => r.OperatorId!.Value).Distinct().ToList();
        var names = await db.Set<TelvoBex.Domain.Entities.Operator>().AsNoTracking().Where(o => opIds.Contains(o.Id)).ToDictionaryAsync(o => o.Id, o => o.Name, ct);
        var couponIds = rows.Where(r => r.CouponId != null).Select(r => r.CouponId!.Value).Distinct().ToList();
        var numbers = await db.Coupons.AsNoTracking().Where(c => couponIds.Contains(c.Id)).Select(c => new { c.Id, c.CouponNumber })
            .ToDictionaryAsync(c => c.Id, c => c.CouponNumber, ct);
        // Operators or coupons that are not found give null names or numbers rather than failing.
        return rows.Select(m => new StockMovementDto(m.Id, m.Seq, m.Type, FromMilli(m.QuantityMilli), m.UnitCostMinor, m.CostBasis, m.OccurredAt, m.OperatorId,
            m.OperatorId is { } op && names.TryGetValue(op, out var n) ? n : null,
            m.CouponId, m.CouponId is { } c2 && numbers.TryGetValue(c2, out var num) ? num : null, m.PurchaseInvoiceLineId, m.Reason)).ToList();
    }

    /// <summary>Ndez ose fik ndjekjen e sasisë për artikullin.</summary>
    public async Task<StockItemDto?> SetTrackingAsync(Guid id, bool tracks, Guid? operatorId, CancellationToken ct = default)
    {
        var item = await db.StockItems.FirstOrDefaultAsync(i => i.Id == id, ct);
        if (item is null) return null;
        // Setting the current value writes no audit row and saves nothing.
        if (item.TracksStock != tracks)
        {
            var now = clock.UtcNow;
            item.TracksStock = tracks;
            item.UpdatedAt = now;
            db.AuditLogs.Add(Audit(TrackingAction, item, $"emri={Clean(item.Name)};ndjek={(tracks ? 1 : 0)}", operatorId, now));
            await db.SaveChangesAsync(ct);
        }
        return await GetAsync(id, ct);
    }
    public const string TrackingAction = "Stock.Tracking";
}
