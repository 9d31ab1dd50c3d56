using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Export;

namespace TelvoBex.Features.Stock;

public sealed partial class StockService
{
    /// <summary>Tipet e lëvizjeve te ekrani i log-ut.</summary>
    public static readonly HashSet<string> LogTypes = ["Waste", "Adjustment", "Opening"];

    /// <summary>Humbjet, korrigjimet dhe gjendjet fillestare, më të rejat (deri në 20 000), me filtër lloji dhe periudhe.</summary>
    public async Task<IReadOnlyList<StockLogRowDto>> LogAsync(string? type, string? from, string? to, CancellationToken ct = default)
    {
        // Without a type, all three log types are used. A given type must be one of them.
        var types = string.IsNullOrWhiteSpace(type) ? LogTypes : new HashSet<string> { type.Trim() };
        if (!types.All(LogTypes.Contains)) throw new ArgumentException("Lloji: Waste, Adjustment ose Opening.");
        var period = ExportPeriod.Parse(from, to);
        var q = db.StockMovements.AsNoTracking().Where(m => types.Contains(m.Type));
        // Only the newest 20 000 matching movements are kept. The period filter applies before
        // this, so the limit counts only entries inside the period; it runs in memory because
        // OccurredAt is not comparable in SQLite.
        var moves = await q.OrderByDescending(m => m.Seq).ToListAsync(ct);
        if (period is not null) { var (start, end) = period.Instants(clock); moves = moves.Where(m => (start == null || m.OccurredAt >= start) && (end == null || m.OccurredAt < end)).ToList(); }
        moves = moves.Take(20_000).ToList();
        var itemIds = moves.Select(m => m.StockItemId).Distinct().ToList();
        var items = await db.StockItems.AsNoTracking().Where(i => itemIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);
        var articleIds = items.Values.Where(i => i.ArticleId != null).Select(i => i.ArticleId!.Value).ToList();
        var skus = await db.Articles.AsNoTracking().Where(a => articleIds.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => a.Sku ?? a.Barcode, ct);
        var opIds = moves.Where(m => m.OperatorId != null).Select(m => m.OperatorId!.Value).Distinct().ToList();
        var names = await db.Set<TelvoBex.Domain.Entities.Operator>().AsNoTracking().Where(o => opIds.Contains(o.Id))
            .ToDictionaryAsync(o => o.Id, o => o.Name, ct);
        return moves.Select(m =>
        {
            items.TryGetValue(m.StockItemId, out var item);
            // The line value uses the same rule as ToDto: milli * cost / 100000, rounded away from
            // zero. Here the sign is kept, so waste shows as a negative value.
            return new StockLogRowDto(m.Id, m.Seq, m.Type, m.StockItemId, item?.Name ?? "", item?.ArticleId is { } aid && skus.TryGetValue(aid, out var sku) ? sku : null,
                item?.UnitCode ?? "", FromMilli(m.QuantityMilli), m.UnitCostMinor,
                (long)Math.Round((decimal)m.QuantityMilli * m.UnitCostMinor / 100_000m, MidpointRounding.AwayFromZero),
                m.OccurredAt, m.OperatorId is { } op && names.TryGetValue(op, out var n) ? n : null, m.Reason);
        }).ToList();
    }
}
