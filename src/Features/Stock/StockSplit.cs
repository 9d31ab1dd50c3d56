using Microsoft.EntityFrameworkCore;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Stock;

/// <summary>
/// Which stock a sold article moves: its own stock item, the stock of the article it is linked
/// to (<see cref="ArticleStockLink"/>, part or pack) or, for an article made by recipe, the stock
/// of each component (<see cref="ArticleRecipeLine"/>). Items that do not track stock yield nothing.
/// </summary>
public sealed class StockSplit
{
    /// <summary>One stock item and the thousandths it moves; Recipe names the article made by recipe, if any.</summary>
    public sealed record Part(StockItem Item, long Milli, string? Recipe);

    readonly Dictionary<Guid, StockItem> _keepers;
    readonly Dictionary<Guid, ArticleStockLink> _links;
    readonly Dictionary<Guid, List<ArticleRecipeLine>> _recipes;
    readonly Dictionary<Guid, string> _recipeNames;

    StockSplit(Dictionary<Guid, StockItem> keepers, Dictionary<Guid, ArticleStockLink> links,
        Dictionary<Guid, List<ArticleRecipeLine>> recipes, Dictionary<Guid, string> recipeNames)
    {
        _keepers = keepers;
        _links = links;
        _recipes = recipes;
        _recipeNames = recipeNames;
    }

    /// <param name="keepers">The stock item of each article, as <see cref="StockService.Keepers"/> picks it.</param>
    public static async Task<StockSplit> LoadAsync(TelradorDbContext db, Dictionary<Guid, StockItem> keepers, CancellationToken ct = default)
    {
        var links = await StockLinkService.MapAsync(db, ct);
        var lines = await db.Set<ArticleRecipeLine>().AsNoTracking().ToListAsync(ct);
        var recipes = lines.GroupBy(l => l.ArticleId).ToDictionary(g => g.Key, g => g.OrderBy(l => l.LineNo).ToList());
        var ids = recipes.Keys.ToList();
        var names = ids.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Articles.AsNoTracking().Where(a => ids.Contains(a.Id)).ToDictionaryAsync(a => a.Id, a => a.Name, ct);
        return new StockSplit(keepers, links, recipes, names);
    }

    /// <summary>The stock parts of <paramref name="milli"/> thousandths of the article.</summary>
    public IEnumerable<Part> Parts(Guid articleId, long milli)
    {
        if (_recipes.TryGetValue(articleId, out var recipe))
        {
            var name = _recipeNames.GetValueOrDefault(articleId) ?? _keepers.GetValueOrDefault(articleId)?.Name;
            foreach (var line in recipe)
            {
                // Example: 2 pizzas (2000) with 250 g of flour each (250) move 500 of flour.
                var need = (long)Math.Round((decimal)milli * line.QuantityMilli / 1000m, MidpointRounding.AwayFromZero);
                if (Own(line.ComponentArticleId, need, name) is { } part) yield return part;
            }
            yield break;
        }

        if (Own(articleId, milli, null) is { } own) yield return own;
    }

    Part? Own(Guid articleId, long milli, string? recipe)
    {
        if (_links.TryGetValue(articleId, out var link))
        {
            articleId = link.StockArticleId;
            milli = link.ToStockMilli(milli);
        }
        return milli != 0 && _keepers.TryGetValue(articleId, out var item) && item.TracksStock
            ? new Part(item, milli, recipe)
            : null;
    }
}
