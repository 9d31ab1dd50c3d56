/*
 * Manages modifier groups, which are named sets of options where each option may point to an
 * article and may be included at 0 €, along with the ordered groups attached to each article.
 * ListAsync assembles group DTOs from all groups, options and the articles they reference.
 * SaveAsync validates a request, creates or updates a group, reconciles its options by
 * case-insensitive name, writes an audit row and returns the refreshed DTO through ListAsync.
 * ArticleMapAsync and SetArticleAsync read and replace each article's group list. Together the two
 * save paths stop an option's article from also carrying modifier groups.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.FastFood;

/// <summary>
/// Të combo-s: grupet e shtesave dhe cila shtesë zë cilin artikull.
/// </summary>
public sealed class ModifierService
{
    public const string AuditAction = "FastFood.Modifiers";
    /// <summary>
    /// MaxOptions limits options per group in SaveAsync, and MaxGroupsPerArticle limits groups per
    /// article in SetArticleAsync.
    /// </summary>
    public const int MaxOptions = 30;
    public const int MaxGroupsPerArticle = 8;

    private readonly TelradorDbContext _db;
    private readonly ITelradorClock _clock;

    public ModifierService(TelradorDbContext db, ITelradorClock clock)
    {
        _db = db;
        _clock = clock;
    }

    public async Task<IReadOnlyList<ModifierGroupDto>> ListAsync(CancellationToken ct = default)
    {
        // Every group and option is loaded into memory, and options are matched to their groups in
        // memory below.
        var groups = await _db.Set<ModifierGroup>().AsNoTracking().ToListAsync(ct);
        var options = await _db.Set<ModifierOption>().AsNoTracking().ToListAsync(ct);
        var articleIds = options.Where(o => o.ArticleId is not null).Select(o => o.ArticleId!.Value).Distinct().ToList();
        var articles = await _db.Articles.AsNoTracking()
            .Where(a => articleIds.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => (a.Name, a.UnitPriceMinor), ct);

        return groups
            .OrderBy(g => g.SortOrder).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new ModifierGroupDto(g.Id, g.Name, g.MinChoices, g.MaxChoices, g.IsActive,
                options.Where(o => o.GroupId == g.Id).OrderBy(o => o.SortOrder).Select(o =>
                {
                    (string Name, long Price)? a = o.ArticleId is not null && articles.TryGetValue(o.ArticleId.Value, out var x) ? x : null;
                    return new ModifierOptionDto(o.Id, o.Name, o.ArticleId, a?.Name,
                        o.Included ? 0 : a?.Price, o.Included);
                }).ToList()))
            .ToList();
    }

    /// <summary>Sipas <paramref name="id"/> shkruan; pa të jetë, shton.</summary>
    public async Task<ModifierGroupDto?> SaveAsync(Guid? id, SaveModifierGroupRequest r, Guid? operatorId, CancellationToken ct = default)
    {
        // Clean turns ';' into ',' so stored names cannot break the ';'-separated audit Details.
        var name = Clean(r.Name);
        if (name.Length == 0) throw new ArgumentException("Shkruani emrin e grupit, p.sh. Salca.");
        if (name.Length > 60) throw new ArgumentException("Emri ka deri në 60 shenja.");

        var options = (r.Options ?? Array.Empty<ModifierOptionRequest>())
            .Select(o => (Name: Clean(o.Name), o.ArticleId, o.Included)).ToList();
        // An option sold at 0 € must name the article it stands for.
        if (options.Any(o => o.Included && o.ArticleId is null))
            throw new ArgumentException("Një zgjedhje e përfshirë në meny ka artikullin e vet (pija që del me 0 €).");
        if (options.Count == 0) throw new ArgumentException("Shtoni të paktën një zgjedhje.");
        if (options.Count > MaxOptions) throw new ArgumentException($"Një grup ka deri në {MaxOptions} zgjedhje.");
        if (options.Any(o => o.Name.Length is 0 or > 60)) throw new ArgumentException("Çdo zgjedhje ka emër, deri në 60 shenja.");
        // Names must be unique ignoring case, so "Ketchup" and "ketchup" are rejected. The option
        // reconciliation below matches options by this upper-cased name.
        if (options.Select(o => o.Name.ToUpperInvariant()).Distinct().Count() != options.Count)
            throw new ArgumentException("Dy zgjedhje kanë të njëjtin emër.");
        // With 3 options, MaxChoices must be 1 to 3, and MinChoices must be 0 to MaxChoices.
        if (r.MaxChoices < 1 || r.MaxChoices > options.Count)
            throw new ArgumentException("Sa zgjidhen më së shumti: nga 1 deri te numri i zgjedhjeve.");
        if (r.MinChoices < 0 || r.MinChoices > r.MaxChoices)
            throw new ArgumentException("Sa zgjidhen të paktën: nga 0 deri te më së shumti.");

        var articleIds = options.Where(o => o.ArticleId is not null).Select(o => o.ArticleId!.Value).Distinct().ToList();
        var articles = await _db.Articles.AsNoTracking().Where(a => articleIds.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, ct);
        // articleIds is distinct, so fewer matches means at least one id does not exist.
        if (articles.Count != articleIds.Count) throw new ArgumentException("Artikulli i një shtese nuk u gjet.");
        // An article used as an option must not have modifier groups of its own. SetArticleAsync
        // enforces the reverse.
        if (await _db.Set<ArticleModifierGroup>().AnyAsync(x => articleIds.Contains(x.ArticleId), ct))
            throw new ArgumentException("Një shtesë nuk mund të jetë artikull që ka vetë shtesa.");

        var groups = _db.Set<ModifierGroup>();
        var now = _clock.UtcNow;
        ModifierGroup? group;
        if (id is { } gid)
        {
            group = await groups.FirstOrDefaultAsync(g => g.Id == gid, ct);
            // A null result tells the caller the group id was not found, and nothing is saved.
            if (group is null) return null;
        }
        else
        {
            // A new group is placed last, with SortOrder equal to the current group count. For
            // example, 4 existing groups give SortOrder 4.
            group = new ModifierGroup { SortOrder = await groups.CountAsync(ct) };
            groups.Add(group);
        }
        group.Name = name;
        group.MinChoices = r.MinChoices;
        group.MaxChoices = r.MaxChoices;
        group.IsActive = r.IsActive;
        group.UpdatedAt = now;

        // Stored options whose names are absent from the request are deleted. Matching ones are
        // updated in place and keep their ids, and unmatched request names become new rows.
        // SortOrder follows the request order.
        var existing = await _db.Set<ModifierOption>().Where(o => o.GroupId == group.Id).ToListAsync(ct);
        // The dictionary key relies on the case-insensitive name uniqueness enforced above.
        var byName = existing.ToDictionary(o => o.Name.ToUpperInvariant());
        _db.Set<ModifierOption>().RemoveRange(existing.Where(o => !options.Any(n => n.Name.Equals(o.Name, StringComparison.OrdinalIgnoreCase))));
        for (var i = 0; i < options.Count; i++)
        {
            var (n, article, included) = options[i];
            if (!byName.TryGetValue(n.ToUpperInvariant(), out var o))
            {
                o = new ModifierOption { GroupId = group.Id };
                _db.Set<ModifierOption>().Add(o);
            }
            o.Name = n;
            o.ArticleId = article;
            o.Included = included;
            o.SortOrder = i;
        }

        // Each option is summarized with its article's name, plus ", 0 €" when it is included. The
        // joined text is cut to 400 characters in Details.
        var names = string.Join(", ", options.Select(o => o.ArticleId is { } a
            ? $"{o.Name} ({articles[a].Name.Replace(';', ',')}{(o.Included ? ", 0 €" : "")})"
            : o.Name));
        _db.AuditLogs.Add(new AuditLog
        {
            Action = AuditAction,
            EntityType = nameof(ModifierGroup),
            EntityId = group.Id.ToString(),
            Details = $"emri={name.Replace(';', ',')};zgjidhen={r.MinChoices}-{r.MaxChoices};aktiv={(r.IsActive ? "po" : "jo")};zgjedhjet={(names.Length > 400 ? names[..400] : names.Replace(';', ','))}",
            OperatorId = operatorId,
            At = now,
        });
        // The group, option changes and audit row are all committed in this single save.
        await _db.SaveChangesAsync(ct);

        // The result is rebuilt from the database so prices and article names reflect what was
        // stored.
        return (await ListAsync(ct)).First(g => g.Id == group.Id);
    }

    /// <summary>Grupet e shtesave për POS: cilat shtesa shfaqen për çdo artikull.</summary>
    public async Task<IReadOnlyList<ArticleModifiersDto>> ArticleMapAsync(CancellationToken ct = default)
    {
        var rows = await _db.Set<ArticleModifierGroup>().AsNoTracking().ToListAsync(ct);
        // Each article's group ids are returned in SortOrder order. Articles with no groups do not
        // appear.
        return rows.GroupBy(x => x.ArticleId)
            .Select(g => new ArticleModifiersDto(g.Key, g.OrderBy(x => x.SortOrder).Select(x => x.GroupId).ToList()))
            .ToList();
    }

    public async Task<ArticleModifiersDto?> SetArticleAsync(Guid articleId, SetArticleModifiersRequest r, Guid? operatorId, CancellationToken ct = default)
    {
        var article = await _db.Articles.AsNoTracking().FirstOrDefaultAsync(a => a.Id == articleId, ct);
        if (article is null) return null;

        // Distinct removes repeats while keeping first-seen order, and this happens before the cap
        // is checked.
        var ids = (r.GroupIds ?? Array.Empty<Guid>()).Distinct().ToList();
        if (ids.Count > MaxGroupsPerArticle) throw new ArgumentException($"Një artikull ka deri në {MaxGroupsPerArticle} grupe shtesash.");
        // A count mismatch means some requested group id is unknown.
        if ((await _db.Set<ModifierGroup>().AsNoTracking().Where(g => ids.Contains(g.Id)).Select(g => g.Id).ToListAsync(ct)).Count != ids.Count)
            throw new ArgumentException("Një grup shtesash nuk u gjet.");
        // This check runs only when groups are being assigned, so clearing groups is allowed even
        // for an article that is an option.
        if (ids.Count > 0 && await _db.Set<ModifierOption>().AnyAsync(o => o.ArticleId == articleId, ct))
            throw new ArgumentException("Ky artikull është vetë shtesë në një grup, prandaj nuk ka shtesa.");

        var table = _db.Set<ArticleModifierGroup>();
        var current = await table.Where(x => x.ArticleId == articleId).ToListAsync(ct);
        // An identical ordered list returns early, with no save and no audit row.
        if (current.OrderBy(x => x.SortOrder).Select(x => x.GroupId).SequenceEqual(ids))
            return new ArticleModifiersDto(articleId, ids);

        table.RemoveRange(current);
        // Ruhet veç këtu që fshirjet të zbatohen para se grupet e reja të futen.
        await _db.SaveChangesAsync(ct);
        // SortOrder is each id's position in the request list.
        table.AddRange(ids.Select((g, i) => new ArticleModifierGroup { ArticleId = articleId, GroupId = g, SortOrder = i }));
        _db.AuditLogs.Add(new AuditLog
        {
            Action = AuditAction,
            EntityType = nameof(Article),
            EntityId = articleId.ToString(),
            Details = $"emri={article.Name.Replace(';', ',')};grupet={ids.Count}",
            OperatorId = operatorId,
            At = _clock.UtcNow,
        });
        await _db.SaveChangesAsync(ct);
        return new ArticleModifiersDto(articleId, ids);
    }

    /// <summary>
    /// A null input becomes an empty string, which the callers then reject as a missing name.
    /// </summary>
    private static string Clean(string s) => (s ?? "").Trim().Replace(';', ',');
}
