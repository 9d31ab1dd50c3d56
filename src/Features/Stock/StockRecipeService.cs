/*
 * Stores and reads recipes, which define an article as a list of other component articles with
 * quantities kept in thousandths. Listing loads every recipe line, groups the lines by owning
 * article, and attaches each component's name, unit and an average cost taken from stock links and
 * stock balances. Setting a recipe validates the request, then replaces all of that article's
 * lines at once and writes an audit entry. Setting an empty list deletes the recipe. A non-empty
 * recipe is returned in the same form that listing produces.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Stock;

/// <summary>
/// Recetat (bom) - artikull i porositur qe ndertohet nga perberes stoku. Listimi jep per cdo artikull
/// perberesit me sasine dhe koston mesatare; ruajtja refuzon perberesit e dyfishte, lidhjet e stokut
/// dhe perberesit qe behen vete me recete.
/// </summary>
public sealed class StockRecipeService(TelradorDbContext db, ITelradorClock clock)
{
    public const string AuditAction = "Stock.Recipe";
    public const int MaxLines = 40;
    public const long MaxQuantityMilli = 1_000_000; // 1000 njsh

    public async Task<IReadOnlyList<RecipeDto>> ListAsync(CancellationToken ct = default)
    {
        var lines = await db.Set<ArticleRecipeLine>().AsNoTracking().ToListAsync(ct);
        if (lines.Count == 0) return [];

        // Names and costs are fetched once for all distinct components across every recipe, not
        // once per recipe.
        var ids = lines.Select(l => l.ComponentArticleId).Distinct().ToList();
        var articles = await db.Articles.AsNoTracking().Where(a => ids.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => (a.Name, a.UnitCode), ct);
        var costs = await CostsAsync(ids, ct);

        return lines
            .GroupBy(l => l.ArticleId)
            .Select(g =>
            {
                var parts = g.OrderBy(l => l.LineNo).Select(l =>
                {
                    // A component whose article row is missing is still listed, shown as "?" with
                    // an empty unit.
                    var (name, unit) = articles.GetValueOrDefault(l.ComponentArticleId, ("?", ""));
                    // Line cost is the unit cost times the quantity, rounded half away from zero;
                    // for example a cost of 250 and QuantityMilli 1500 give 375. A missing or
                    // non-positive cost leaves the line cost null.
                    return new RecipeLineDto(l.ComponentArticleId, name, unit, l.QuantityMilli / 1000m,
                        costs.TryGetValue(l.ComponentArticleId, out var c) && c > 0
                            ? (long)Math.Round(c * (decimal)l.QuantityMilli / 1000, MidpointRounding.AwayFromZero)
                            : null);
                }).ToList();
                // The total is null as soon as any one line has no cost, so a partial sum is never
                // reported.
                var total = parts.All(p => p.CostMinor is not null) ? parts.Sum(p => p.CostMinor!.Value) : (long?)null;
                return new RecipeDto(g.Key, parts, total);
            }).ToList();
    }

    private async Task<Dictionary<Guid, long>> CostsAsync(IReadOnlyCollection<Guid> articleIds, CancellationToken ct)
    {
        var links = await StockLinkService.MapAsync(db, ct);
        // Each article is mapped to the article its stock is taken from, or to itself when it has
        // no link.
        var stockArticles = articleIds.Select(a => links.GetValueOrDefault(a)?.StockArticleId ?? a).Distinct().ToList();
        var items = StockService.Keepers(await db.StockItems.AsNoTracking().Where(i => i.ArticleId != null && stockArticles.Contains(i.ArticleId.Value)).ToListAsync(ct));
        var itemIds = items.Values.Select(i => i.Id).ToList();
        var avg = await db.StockBalances.AsNoTracking().Where(b => itemIds.Contains(b.StockItemId)).ToDictionaryAsync(b => b.StockItemId, b => b.AvgCostMinor, ct);

        var result = new Dictionary<Guid, long>();
        foreach (var a in articleIds)
        {
            var link = links.GetValueOrDefault(a);
            // A cost is produced only when both a stock item and a balance exist for the resolved
            // article. Other articles are absent from the result.
            if (items.TryGetValue(link?.StockArticleId ?? a, out var item) && avg.TryGetValue(item.Id, out var cost))
                result[a] = link is null ? cost : link.Kind == "pack" ? cost * link.Units : (long)Math.Round((decimal)cost / link.Units, MidpointRounding.AwayFromZero);
        }
        return result;
    }

    /// <summary>
    /// Vendos recetanë. Lista boshe e hiq. Duplikatet e përbërësit refuzohen: e kundërta fsheh çmimin
    /// dhe cakton të njëjtin material dy herë në rezervim. Ndalon backing dhe cyklet.
    /// </summary>
    public async Task<RecipeDto?> SetAsync(Guid articleId, SetRecipeRequest r, Guid? operatorId, CancellationToken ct = default)
    {
        var article = await db.Articles.AsNoTracking().FirstOrDefaultAsync(a => a.Id == articleId, ct);
        if (article is null) return null;

        var table = db.Set<ArticleRecipeLine>();
        var old = await table.Where(x => x.ArticleId == articleId).OrderBy(x => x.LineNo).ToListAsync(ct);
        var now = clock.UtcNow;
        var wanted = r.Lines ?? [];

        // An empty or null list deletes the recipe and passes true to SetOwnStockAsync. When there
        // was no recipe to delete, nothing is written.
        if (wanted.Count == 0)
        {
            if (old.Count == 0) return null;
            table.RemoveRange(old);
            await StockLinkService.SetOwnStockAsync(db, articleId, true, now, ct);
            db.AuditLogs.Add(Audit(article, "pa recetë", operatorId, now));
            await db.SaveChangesAsync(ct);
            return null;
        }

        if (wanted.Count > MaxLines) throw new ArgumentException($"Receta ka deri në {MaxLines} përbërës.");
        // Because duplicates are rejected here, the count comparison on components further down
        // can detect missing articles reliably.
        if (wanted.Select(l => l.ComponentArticleId).Distinct().Count() != wanted.Count)
            throw new ArgumentException("Një përbërës është shënuar dy herë: bashkojini në një rresht.");
        if (wanted.Any(l => l.ComponentArticleId == articleId)) throw new ArgumentException("Artikulli nuk mund të jetë përbërës i vetvetes.");

        var quantities = wanted.Select(l => StockService.ToMilli(l.Quantity)).ToList();
        if (quantities.Any(q => q <= 0 || q > MaxQuantityMilli))
            throw new ArgumentException("Sasia e çdo përbërësi: më shumë se 0 dhe deri në 1000.");

        // These three checks keep an article from being both a recipe owner and a stock link end,
        // or both a recipe owner and a component.
        if (await db.Set<ArticleStockLink>().AnyAsync(x => x.ArticleId == articleId, ct))
            throw new ArgumentException("Ky artikull e merr stokun nga një artikull tjetër: hiqeni lidhjen para recetës.");
        if (await db.Set<ArticleStockLink>().AnyAsync(x => x.StockArticleId == articleId, ct))
            throw new ArgumentException("Artikuj të tjerë e marrin stokun nga ky, prandaj ky nuk mund të bëhet me recetë.");
        if (await table.AnyAsync(x => x.ComponentArticleId == articleId, ct))
            throw new ArgumentException("Ky artikull është përbërës në një recetë tjetër, prandaj nuk mund të ketë recetë vetë.");

        var ids = wanted.Select(l => l.ComponentArticleId).ToList();
        var components = await db.Articles.AsNoTracking().Where(a => ids.Contains(a.Id)).ToDictionaryAsync(a => a.Id, ct);
        if (components.Count != ids.Count) throw new ArgumentException("Një përbërës nuk u gjet.");

        // Any component that has its own recipe is rejected, so recipes stay one level deep and
        // cannot form cycles.
        var cyclic = await table.Where(x => ids.Contains(x.ArticleId)).Select(x => x.ArticleId).Distinct().ToListAsync(ct);
        if (cyclic.Count > 0)
            throw new ArgumentException($"«{components[cyclic[0]].Name}» bëhet vetë me recetë: shënoni përbërësit e tij.");

        var lines = wanted.Select((l, i) => new ArticleRecipeLine
        {
            ArticleId = articleId, LineNo = i + 1, ComponentArticleId = l.ComponentArticleId,
            QuantityMilli = quantities[i], UpdatedAt = now,
        }).ToList();

        // Old lines are in LineNo order, so a pure reordering of the same components also counts
        // as a change.
        var changed = old.Count != lines.Count || old.Zip(lines).Any(p => p.First.ComponentArticleId != p.Second.ComponentArticleId || p.First.QuantityMilli != p.Second.QuantityMilli);
        if (changed)
        {
            // The deletions are saved before the new rows, which reuse the same article and line
            // numbers, are added. The transaction makes both saves commit or roll back together.
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            table.RemoveRange(old);
            await db.SaveChangesAsync(ct);
            table.AddRange(lines);
            // SetOwnStockAsync is called with false only when a recipe is first created, not when
            // an existing one is edited.
            if (old.Count == 0) await StockLinkService.SetOwnStockAsync(db, articleId, false, now, ct);
            var lista = string.Join(" + ", lines.Select(l => $"{(decimal)l.QuantityMilli / 1000:0.###} × {Clean(components[l.ComponentArticleId].Name)}"));
            db.AuditLogs.Add(Audit(article, "recetë: " + lista, operatorId, now));
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        // The result is reloaded through ListAsync even when nothing changed, so the costs are
        // current. The lines exist at this point, so First finds the recipe.
        return (await ListAsync(ct)).First(x => x.ArticleId == articleId);
    }

    private static AuditLog Audit(Article a, string what, Guid? operatorId, DateTimeOffset now) => new()
    {
        Action = AuditAction, EntityType = nameof(Article), EntityId = a.Id.ToString(),
        Details = "emri=" + Clean(a.Name) + ";stoku=" + (what.Length > 400 ? what[..400] : what),
        OperatorId = operatorId, At = now,
    };

    /// <summary>
    /// Semicolons separate the fields in Details, so names have theirs replaced with commas.
    /// </summary>
    private static string Clean(string s) => s.Replace(';', ',');
}
