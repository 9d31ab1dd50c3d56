using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelvoBex.Application.Catalog;
using TelvoBex.Domain;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Application.Setup;

/// <summary>
/// Applies a change of the business's VAT status received from the cloud and handles the
/// cashier's review of the articles whose VAT letter has to be confirmed.
///
/// <para>On registration, articles that remember a letter from an earlier registration get it
/// back and every other article is flagged for review. On deregistration, each settled non-C
/// letter is remembered and every article is set to C. Every article change is audited.</para>
/// </summary>
public sealed class VatRegistrationService : IVatRegistrationService
{
    // Categories suggested the reduced letter D at review; any other category is suggested E.
    private static readonly HashSet<string> ReducedRateCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        "AU", "PP", "BM", "PM", "LB", "BB", "PB",
    };

    private readonly TelradorDbContext db;
    private readonly ITelradorClock clock;
    private readonly ILogger<VatRegistrationService> logger;

    /// <summary>Audit action for recording a status change (before/after/source/article count).</summary>
    public const string ChangedAction = "Business.VatRegistrationChanged";
    /// <summary>Audit action for the review apply (which letter each category and article received).</summary>
    public const string ReviewedAction = "Catalog.VatLettersReviewed";

    public VatRegistrationService(TelradorDbContext db, ITelradorClock clock, ILogger<VatRegistrationService> logger)
    {
        this.db = db;
        this.clock = clock;
        this.logger = logger;
    }

    /// <summary>
    /// The business's VAT status and VAT number as they were before a change the agent applied — read
    /// back from the details of the audit row written for that change.
    /// </summary>
    public static (bool wasVatPayer, string? wasVatNumber) StateBefore(string? details)
    {
        // The details are expected as "isVatPayer=…|vatNumber=…|after=…", the shape built for the
        // ChangedAction audit row. For "isVatPayer=True|vatNumber=123|after=…" this gives (true,
        // "123"). Null or empty details give (false, null), and an empty number part also reads as
        // null.
        var parts = (details ?? "").Split('|');
        var statePart = parts.Length > 1 ? parts[1].Replace("vatNumber=", "") : "";
        return (parts[0] == "isVatPayer=True",
            statePart.Length == 0 ? null : statePart);
    }

    /// <summary>
    /// Default letter for a category at review: D for a reduced-rate category, E otherwise.
    /// </summary>
    public static string SuggestLetter(string? categoryCode)
        => ReducedRateCategories.Contains(categoryCode ?? "") ? "D" : "E";

    /// <inheritdoc />
    public async Task<bool> ApplyFromCloudAsync(
        bool isVatPayer,
        string? vatNumber,
        CancellationToken ct = default)
    {
        // The first business by Id is the one whose status is changed. With no business
        // configured, nothing is applied and false is returned.
        var business = await db.Businesses.OrderBy(x => x.Id).FirstOrDefaultAsync(ct);
        if (business is null)
        {
            return false;
        }

        var number = string.IsNullOrWhiteSpace(vatNumber) ? null : vatNumber.Trim();

        // The same status AND number leaves nothing to consume. Re-delivered identical messages are
        // ignored rather than re-flagged, so a cashier who has already reviewed an article does not
        // see it flagged again for the same unchanged information.
        var statusUnchanged = business.IsVatPayer == isVatPayer;
        // A non-payer is compared against an empty number whatever number was sent, since a
        // non-payer keeps none. Sending isVatPayer=false with "123" to a business already stored
        // as a non-payer with no number is therefore treated as unchanged.
        var numberUnchanged = string.Equals(
            business.VatNumber ?? "", isVatPayer ? number ?? "" : "", StringComparison.Ordinal);
        if (statusUnchanged && numberUnchanged)
        {
            return false;
        }

        // A registered business needs a VAT number, so a registration without one is not applied.
        // A non-payer keeps no number at all.
        if (isVatPayer && number is null)
        {
            logger.LogWarning(
                "Cloud says the business is VAT-registered but sent no VAT number; not applied.");
            return false;
        }

        var at = clock.UtcNow;
        // The before state has to be captured here, ahead of the assignments below. It is the text
        // StateBefore later parses back.
        var before = $"isVatPayer={business.IsVatPayer}|vatNumber={business.VatNumber}";
        business.IsVatPayer = isVatPayer;
        business.VatNumber = isVatPayer ? number : null;

        string after;
        int flagged;
        // The status fields set above are only tracked at this point. They reach the database at
        // SaveChangesAsync, inside this transaction, together with the bulk updates.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);

        // A change of number alone, with the status unchanged, falls through to the last branch.
        // Only the business row and its audit entry are written then, and no article is touched.
        if (!statusUnchanged && isVatPayer)
        {
            // Articles that remember a letter from an earlier registration get it back.
            foreach (var article in await db.Articles.AsNoTracking()
                         .Where(a => a.BusinessId == business.Id && a.VatLetterWhenPayer != null)
                         .ToListAsync(ct))
            {
                // Audit rows are built from untracked snapshots before the bulk updates run.
                // ExecuteUpdateAsync bypasses the change tracker and writes immediately, so the
                // prior values could not be read afterwards.
                var beforeArticle = AuditArticlePayload.Capture(article);
                var afterArticle = beforeArticle with
                {
                    VatLetter = article.VatLetterWhenPayer,
                    VatLetterPending = false,
                };
                if (beforeArticle != afterArticle)
                {
                    db.AuditLogs.Add(ArticleAudit.Entry("Article.VatRegistration",
                        article.Id, beforeArticle, afterArticle, null, at));
                }
            }

            // Every other article is flagged for the cashier's review.
            await AuditArticlesAsync(business.Id,
                a => !a.VatLetterPending && a.VatLetterWhenPayer == null,
                s => s with { VatLetterPending = true }, null, at, ct);

            // This runs before the restore below. Once that update clears VatLetterWhenPayer,
            // restored articles would also match this filter and be flagged again.
            flagged = await db.Articles
                .Where(a => a.BusinessId == business.Id && a.VatLetterWhenPayer == null)
                .ExecuteUpdateAsync(s => s.SetProperty(a => a.VatLetterPending, true), ct);

            // The restored letter is consumed here: VatLetterWhenPayer is cleared so a later
            // deregistration remembers whatever letter is current at that point.
            flagged += await db.Articles
                .Where(a => a.BusinessId == business.Id && a.VatLetterWhenPayer != null)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(a => a.VatLetter, a => a.VatLetterWhenPayer)
                    .SetProperty(a => a.VatLetterPending, false)
                    .SetProperty(a => a.VatLetterWhenPayer, (string?)null), ct);
        }
        else if (!statusUnchanged)
        {
            // A settled non-C letter is remembered for a later re-registration; every article
            // then falls back to C.
            await AuditArticlesAsync(business.Id,
                a => a.VatLetter != "C" || a.VatLetterPending,
                s => s with
                {
                    VatLetter = "C",
                    VatLetterPending = false,
                }, null, at, ct);

            // Every SET expression reads the row as it was before this update. The remembered
            // letter is therefore the old letter, not the C written in the same statement. For
            // example, a settled D becomes WhenPayer=D with letter C. A pending article keeps its
            // earlier remembered letter, so an unconfirmed letter never replaces it.
            flagged = await db.Articles
                .Where(a => a.BusinessId == business.Id)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(a => a.VatLetterWhenPayer, a => a.VatLetter != "C"
                            && !a.VatLetterPending
                        ? a.VatLetter
                        : a.VatLetterWhenPayer)
                    .SetProperty(a => a.VatLetter, "C")
                    .SetProperty(a => a.VatLetterPending, false), ct);
        }
        else
        {
            flagged = 0;
        }

        // "articles" holds the number of rows touched by the bulk updates, not the number of audit
        // entries. Unchanged articles are counted but not audited.
        after = $"isVatPayer={isVatPayer}|vatNumber={business.VatNumber}|articles={flagged}|source=cloud";
        db.AuditLogs.Add(new AuditLog
        {
            Action = ChangedAction,
            EntityType = "Business",
            EntityId = business.Id.ToString(),
            Details = $"{before}|after={after}",
            At = at,
        });

        // The status change, its audit row and the bulk updates are committed as one unit.
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);

        logger.LogWarning(
            "VAT registration changed from the cloud: isVatPayer={IsVatPayer}, vatNumber={VatNumber}, "
                + "{Count} article(s) {What}.",
            isVatPayer, business.VatNumber, flagged,
            isVatPayer ? "now wait for a confirmed VAT letter" : "set to C");
        return true;
    }

    /// <inheritdoc />
    public async Task<int> PendingCountAsync(CancellationToken ct = default)
        => await db.Articles.CountAsync(a => a.VatLetterPending && a.IsActive, ct);

    /// <inheritdoc />
    public async Task<VatStatusDto> StatusAsync(CancellationToken ct = default)
    {
        // The VAT number is reported only for a payer, and a missing business reads as a
        // non-payer.
        var business = await db.Businesses.AsNoTracking().OrderBy(x => x.Id).FirstOrDefaultAsync(ct);
        return new VatStatusDto(
            await PendingCountAsync(ct),
            business?.IsVatPayer ?? false,
            (business?.IsVatPayer ?? false) ? business!.VatNumber : null);
    }

    /// <inheritdoc />
    public async Task<VatReviewDto> GetReviewAsync(CancellationToken ct = default)
    {
        var business = await db.Businesses.AsNoTracking().OrderBy(x => x.Id).FirstOrDefaultAsync(ct);

        var articles = await db.Articles.AsNoTracking()
            .Where(a => a.VatLetterPending && a.IsActive)
            .OrderBy(a => a.CategoryCode).ThenBy(a => a.Name)
            .Select(a => new VatReviewArticleDto(a.Id, a.Name, a.Sku, a.CategoryCode, a.VatLetter))
            .ToListAsync(ct);

        var names = await db.Categories.AsNoTracking()
            .ToDictionaryAsync(c => c.Code, c => c.Name, ct);

        // Codes differing only in case form one group, and the group takes the first code seen as
        // its key. The display name falls back to that code when the key has no exact match among
        // category codes.
        var categories = articles
            .GroupBy(a => a.CategoryCode, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key)
            .Select(g => new VatReviewCategoryDto(
                g.Key,
                names.TryGetValue(g.Key, out var n) ? n : g.Key,
                g.Count(),
                SuggestLetter(g.Key)))
            .ToList();

        return new VatReviewDto(business?.IsVatPayer ?? false, articles.Count, categories, articles);
    }

    /// <inheritdoc />
    public async Task<VatReviewResultDto> ApplyReviewAsync(VatReviewRequest request, CancellationToken ct = default)
    {
        var business = await db.Businesses.OrderBy(x => x.Id).FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("Business is not configured.");

        // Validate every letter up front: one disallowed choice rejects the whole request
        // rather than applying a prefix of it.
        var categoryLetters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A repeated category or article in the request keeps the last letter given.
        foreach (var a in request.Categories ?? [])
        {
            var letter = VatLetterRules.Normalize(a.VatLetter);
            if (!VatLetterRules.IsAllowed(business.IsVatPayer, letter))
            {
                throw new ArgumentException(VatLetterRules.RejectMessage(letter));
            }

            // The code is trimmed so padded input still matches. The dictionary ignores case when
            // articles are looked up by category below.
            categoryLetters[a.CategoryCode.Trim()] = letter;
        }

        var articleLetters = new Dictionary<Guid, string>();
        foreach (var a in request.Articles ?? [])
        {
            var letter = VatLetterRules.Normalize(a.VatLetter);
            if (!VatLetterRules.IsAllowed(business.IsVatPayer, letter))
            {
                throw new ArgumentException(VatLetterRules.RejectMessage(letter));
            }

            articleLetters[a.ArticleId] = letter;
        }

        // A request that names nothing is rejected instead of committing an empty review.
        if (categoryLetters.Count == 0 && articleLetters.Count == 0)
        {
            throw new ArgumentException("Zgjidhni të paktën një kategori ose një artikull.");
        }

        // A per-article letter takes precedence over its category's letter.
        var pending = await db.Articles.AsNoTracking()
            .Where(a => a.VatLetterPending)
            .Select(a => new { a.Id, a.Name, a.CategoryCode, a.VatLetter })
            .ToListAsync(ct);

        var changed = new List<string>();
        var confirmedCount = 0;
        var idsByLetter = new Dictionary<string, List<Guid>>(StringComparer.Ordinal);
        foreach (var article in pending)
        {
            string? letter = null;
            if (articleLetters.TryGetValue(article.Id, out var perArticle))
            {
                letter = perArticle;
            }
            else if (categoryLetters.TryGetValue(article.CategoryCode, out var perCategory))
            {
                letter = perCategory;
            }

            if (letter is null)
            {
                continue;
            }

            // Only real letter changes are listed. An article confirmed with its current letter
            // still counts as confirmed and is un-flagged.
            if (article.VatLetter != letter)
            {
                changed.Add($"{article.Name}:{article.VatLetter}→{letter}");
            }
            // Articles are grouped by target letter so each letter needs a single bulk update. For
            // example, 30 articles split between D and E take two statements.
            if (!idsByLetter.TryGetValue(letter, out var ids))
            {
                idsByLetter[letter] = ids = [];
            }
            ids.Add(article.Id);
            confirmedCount++;
        }

        var at = clock.UtcNow;

        await using var transaction = await db.Database.BeginTransactionAsync(ct);

        // Audit each confirmed article before the bulk updates overwrite it.
        var letterById = idsByLetter
            .SelectMany(kv => kv.Value.Select(id => (id, kv.Key)))
            .ToDictionary(x => x.Item1, x => x.Item2);
        var confirmedIds = letterById.Keys.ToList();
        foreach (var a in await db.Articles.AsNoTracking().Where(a => confirmedIds.Contains(a.Id)).ToListAsync(ct))
        {
            var beforeArticle = AuditArticlePayload.Capture(a);
            var afterArticle = beforeArticle with { VatLetter = letterById[a.Id], VatLetterPending = false };
            if (beforeArticle != afterArticle)
            {
                db.AuditLogs.Add(ArticleAudit.Entry("Article.VatReview",
                    a.Id, beforeArticle, afterArticle, request.OperatorId, at));
            }
        }

        foreach (var (letter, ids) in idsByLetter)
        {
            await db.Articles
                .Where(a => ids.Contains(a.Id))
                .ExecuteUpdateAsync(s => s
                    .SetProperty(a => a.VatLetter, letter)
                    .SetProperty(a => a.VatLetterPending, false)
                    // Clearing the sync stamp queues the article for upload to the cloud.
                    .SetProperty(a => a.CloudSyncedAt, (DateTimeOffset?)null), ct);
        }

        db.AuditLogs.Add(new AuditLog
        {
            OperatorId = request.OperatorId,
            Action = ReviewedAction,
            EntityType = "Article",
            Details = $"confirmed={confirmedCount}|categories="
                + string.Join(",", categoryLetters.Select(kv => kv.Key + "=" + kv.Value))
                + $"|articles={articleLetters.Count}|changed="
                + string.Join(";", changed.Take(50)),
            At = at,
        });

        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);

        // This count is taken after the commit and includes only active articles. It can therefore
        // be lower than the number of flagged rows.
        var remaining = await PendingCountAsync(ct);
        logger.LogInformation(
            "VAT letters reviewed: {Confirmed} confirmed, {Pending} still pending.", confirmedCount, remaining);
        return new VatReviewResultDto(confirmedCount, remaining);
    }

    /// <summary>
    /// Adds an audit entry for every article of the business that matches <paramref name="changes"/>
    /// and whose snapshot differs once <paramref name="apply"/> is applied to it.
    /// </summary>
    internal static async Task AuditArticlesAsync(
        TelradorDbContext db, Guid businessId,
        System.Linq.Expressions.Expression<Func<Article, bool>> changes,
        Func<AuditArticlePayload.Snapshot, AuditArticlePayload.Snapshot> apply,
        string action, Guid? operatorId, DateTimeOffset at, CancellationToken ct)
    {
        // Snapshots are read untracked, so building the audit rows does not add the articles to
        // the context.
        foreach (var article in await db.Articles.AsNoTracking()
                     .Where(a => a.BusinessId == businessId)
                     .Where(changes)
                     .ToListAsync(ct))
        {
            var before = AuditArticlePayload.Capture(article);
            var after = apply(before);
            if (before != after)
            {
                db.AuditLogs.Add(ArticleAudit.Entry(action,
                    article.Id, before, after, operatorId, at));
            }
        }
    }

    /// <summary>
    /// Every registration-driven audit entry carries the same action name, so callers pass only the
    /// filter and the change.
    /// </summary>
    private Task AuditArticlesAsync(
        Guid businessId,
        Expression<Func<Article, bool>> changes,
        Func<AuditArticlePayload.Snapshot, AuditArticlePayload.Snapshot> apply,
        Guid? operatorId, DateTimeOffset at, CancellationToken ct)
        => AuditArticlesAsync(db, businessId, changes, apply, "Article.VatRegistration", operatorId, at, ct);
}
