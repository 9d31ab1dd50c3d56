/*
 * Decides whether an article's stock is tracked by default and keeps one stock item per catalog
 * article. EnsureItemsAsync runs under the static ItemsGate. It first removes duplicate item rows,
 * then updates name and unit on existing items or adds missing ones, using TracksByDefault for the
 * tracking flag, and saves once.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Stock;

public sealed partial class StockService
{
    /// <summary>Ndjek stokun si parazgjedhje, përveç njësive të shërbimeve dhe kategorive të shërbimeve.</summary>
    public static bool TracksByDefault(string unitCode, string categoryName)
    {
        // Example: " min " becomes "MIN", a service unit, so the item is not tracked. A category
        // name containing "Shërbim" in any case has the same effect.
        var unit = (unitCode ?? "").Trim().ToUpperInvariant();
        return !ServiceUnits.Contains(unit) && !(categoryName ?? "").Contains("Shërbim", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Krijon rreshtin e stokut për çdo artikull të ri dhe u përditëson emrin dhe njësinë atyre ekzistues.</summary>
    public static async Task EnsureItemsAsync(TelradorDbContext db, DateTimeOffset now, CancellationToken ct = default)
    {
        // The gate is static and released in finally, so EnsureItemsAsync runs one at a time
        // across all service instances.
        await ItemsGate.WaitAsync(ct);
        try
        {
            var rows = await db.Articles.AsNoTracking()
                .Select(a => new { a.Id, a.BusinessId, a.Name, a.UnitCode, a.CategoryCode })
                .ToListAsync(ct);
            var all = await db.StockItems.Where(i => i.ArticleId != null).ToListAsync(ct);
            if (all.GroupBy(i => i.ArticleId).Any(g => g.Count() > 1)) all = await RemoveDuplicateItemsAsync(db, all, ct);
            // When duplicates survive the cleanup, Keepers picks the oldest row per article.
            var itemsByArticle = Keepers(all);
            var cats = await db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Code, c => c.Name, ct);
            foreach (var a in rows)
                if (itemsByArticle.TryGetValue(a.Id, out var old))
                {
                    // Only rows that changed get a new UpdatedAt.
                    if (old.Name != a.Name || old.UnitCode != a.UnitCode)
                    { old.Name = a.Name; old.UnitCode = a.UnitCode; old.UpdatedAt = now; }
                    continue;
                }
                else db.StockItems.Add(new StockItem
                {
                    BusinessId = a.BusinessId, ArticleId = a.Id, Name = a.Name, UnitCode = a.UnitCode,
                    TracksStock = TracksByDefault(a.UnitCode, cats.GetValueOrDefault(a.CategoryCode)),
                    CreatedAt = now, UpdatedAt = now,
                });
            await db.SaveChangesAsync(ct);
        }
        finally { ItemsGate.Release(); }
    }
}
