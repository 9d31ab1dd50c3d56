using System.Collections.Generic;
using System.Linq.Expressions;
using TelvoBex.Application.Catalog;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;
using Microsoft.EntityFrameworkCore;

namespace TelvoBex.Features.Catalog.Barcodes;

/// <summary>Barkodet shtesë të artikullit.</summary>
///
/// <remarks>
/// <list type="bullet">
///   <item><description>çdo ndryshim e kthen artikullin për replikim (<c>CloudSyncedAt</c> → <c>null</c>);</description></item>
///   <item><description>barkodet ruhen me <c>Trim()</c> — <c>“123 ”</c> dhe <c>“123”</c> s’janë dy barkode, është një;</description></item>
///   <item><description>kufizimi <see cref="ArticleBarcodeRules.MaxPerArticle"/> dhe rregullat e <see cref="ArticleBarcodeRules.IsValid"/>;</description></item>
///   <item><description>çdo ndryshim shkruhet në <c>AuditLog</c>.</description></item>
/// </list>
/// </remarks>
public sealed class ArticleBarcodeService
{
    private readonly TelradorDbContext db;
    private readonly ITelradorClock clock;

    public ArticleBarcodeService(TelradorDbContext db, ITelradorClock clock)
    {
        this.db = db;
        this.clock = clock;
    }

    /// <summary>Barkodet e artikullit. <c>null</c> kur artikulli s'ekziston, që ruteri të përgjigjet 404.</summary>
    public async Task<IReadOnlyList<string>?> GetAsync(Guid articleId, CancellationToken ct = default) =>
        await db.Articles.AsNoTracking().AnyAsync(a => a.Id == articleId, ct) is false ? null
            : await CodesOfAsync(db, articleId, ct);

    /// <summary>
    /// Zëvendëson barkodet shtesë të artikullit. <c>null</c> kur artikulli s'ekziston.
    /// </summary>
    /// <exception cref="DuplicateBarcodeException">Ndonjë barkod i përket tashmë një artikulli tjetër.</exception>
    /// <exception cref="ArgumentException">Ndonjë barkod nuk vlen (<see cref="ArticleBarcodeRules.IsValid"/>).</exception>
    public async Task<IReadOnlyList<string>?> SetAsync(
        Guid articleId, IReadOnlyList<string>? barcodes, Guid? operatorId,
        CancellationToken ct = default)
    {
        // Loaded with tracking because CloudSyncedAt is changed on this entity further down.
        var article = await db.Articles.FirstOrDefaultAsync(a => a.Id == articleId, ct);
        if (article is null) return null;

        var wanted = new List<string>();
        foreach (var raw in barcodes ?? [])
        {
            // Null and whitespace-only entries are skipped, not rejected. An empty or null list
            // therefore clears every extra barcode.
            var code = (raw ?? "").Trim();
            if (code.Length == 0) continue;
            if (!ArticleBarcodeRules.IsValid(code))
                throw new ArgumentException($"Barkodi “{code}” nuk vlen: vetëm shkronja, shifra dhe - . _ / +, deri në {ArticleBarcodeRules.MaxLength} shenja.");
            // Codes equal to the article's main barcode are dropped, and repeated codes keep only
            // their first position. For example, [" A", "A", "B"] with main barcode "B" gives
            // ["A"].
            if (code != article.Barcode && !wanted.Contains(code))
                wanted.Add(code);
        }
        // The limit counts codes after trimming and removing duplicates, so 25 entries with 5
        // repeats still pass.
        if (wanted.Count > ArticleBarcodeRules.MaxPerArticle)
            throw new ArgumentException($"Një artikull mund të ketë deri në {ArticleBarcodeRules.MaxPerArticle} barkode.");

        // Të gjithë më parë, para se të preket ndonjë gjë.
        foreach (var code in wanted)
        {
            // Every code is checked before anything changes, so a clash leaves the barcodes
            // unchanged. A code that already belongs to this article is allowed.
            var owner = await FindOwnerAsync(db, article.BusinessId, code, ct);
            if (owner is not null && owner.Id != articleId)
                throw new DuplicateBarcodeException(code, owner.Id, owner.Name);
        }

        var existing = await db.ArticleBarcodes.Where(b => b.ArticleId == articleId).ToListAsync(ct);
        var before = existing.OrderBy(b => b.CreatedAt).ThenBy(b => b.Code, StringComparer.Ordinal)
            .Select(b => b.Code).ToList();
        // If nothing changed, the method returns early. There is no audit entry, no sync reset and
        // no save.
        if (before.SequenceEqual(wanted)) return before;

        var now = clock.UtcNow;
        // Setting CloudSyncedAt to null marks the article for replication again.
        article.CloudSyncedAt = null;

        db.ArticleBarcodes.RemoveRange(existing.Where(r => !wanted.Contains(r.Code)));
        var kept = existing.Select(r => r.Code).ToHashSet(StringComparer.Ordinal);
        int added = 0;
        foreach (var code in wanted.Where(c => !kept.Contains(c)))
            db.ArticleBarcodes.Add(new ArticleBarcode
            {
                BusinessId = article.BusinessId, ArticleId = articleId,
                Code = code, CreatedAt = now.AddTicks(added++),   // ruan rendin e shtimit
            });

        // Kept codes stay in their old order and new codes go after them. This matches the order a
        // later read gives, so the returned list can differ from the requested order.
        var after = before.Where(wanted.Contains).Concat(wanted.Where(c => !kept.Contains(c))).ToList();
        db.AuditLogs.Add(new AuditLog
        {
            Action = "Article.Barcodes", EntityType = "Article",
            EntityId = articleId.ToString(),
            Details = ArticleAudit.BarcodesDetails(before, after), OperatorId = operatorId, At = now,
        });

        // The removals, additions, sync reset and audit entry are all saved in one call.
        await db.SaveChangesAsync(ct);
        return after;
    }

    /// <summary>
    /// Artikulli i barkodit të skanuar. <c>null</c> kur barkodi s'gjendet nga asnjë rrugë.
    /// </summary>
    public async Task<Article?> FindAsync(string code, CancellationToken ct = default)
    {
        var c = (code ?? "").Trim();
        if (c.Length == 0) return null;
        // The normalized form is tried against the article code first, before any barcode match.
        // A scan that cannot be an article code (too long, or holding "_", "/" or "+") skips this
        // step and goes on to the barcode routes.
        string? normalized;
        try { normalized = ArticleCodes.Normalize(c); }
        catch (ArgumentException) { normalized = null; }
        if (normalized is not null)
        {
            var byCode = await db.Articles.AsNoTracking()
                .FirstOrDefaultAsync(a => a.Code == normalized, ct);
            if (byCode is not null) return byCode;
        }

        var byScan = await ByScanCodeAsync(c, ct);
        if (byScan is not null) return byScan;

        // Provo edhe binjakun UPC-A / EAN-13 të barkodit.
        var twin = UpcEanTwin(c);
        if (twin is not null)
        {
            var byTwin = await ByScanCodeAsync(twin, ct);
            if (byTwin is not null) return byTwin;
        }

        // SKU is the last fallback and uses the trimmed raw code, not the normalized one.
        return await db.Articles.AsNoTracking().FirstOrDefaultAsync(a => a.Sku == c, ct);
    }

    /// <summary>Kërkimi sipas barkodit kryesor, pastaj sipas barkodeve shtesë.</summary>
    private async Task<Article?> ByScanCodeAsync(string c, CancellationToken ct)
    {
        var main = await db.Articles.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Barcode == c, ct);
        if (main is not null) return main;

        var extra = await db.ArticleBarcodes.AsNoTracking()
            .FirstOrDefaultAsync(b => b.Code == c, ct);
        return extra is null ? null
            : await db.Articles.AsNoTracking().FirstOrDefaultAsync(a => a.Id == extra.ArticleId, ct);
    }

    /// <summary>
    /// Barkodi UPC-A i kthyer në EAN-13 (shtimi i 0 në krye) — ose anasjelltas.
    /// <c>null</c> nëse barkodi s’ka madhësi UPC/EAN.
    /// </summary>
    public static string? UpcEanTwin(string code)
    {
        if (code.Length == 12 && code.All(char.IsAsciiDigit)) return "0" + code;
        if (code.Length == 13 && code[0] == '0' && code.All(char.IsAsciiDigit))
            return code[1..];
        return null;
    }

    /// <summary>
    /// Pronari i një barkodi brenda biznesit — sipas kodit të artikullit, barkodit kryesor
    /// ose barkodit shtesë.
    /// </summary>
    internal static async Task<Article?> FindOwnerAsync(
        TelradorDbContext db, Guid businessId, string code, CancellationToken ct)
    {
        // An article code counts as taken too, so an extra barcode cannot be the same as another
        // article's code within the business.
        var viaMain = await db.Articles.AsNoTracking()
            .FirstOrDefaultAsync(a => a.BusinessId == businessId && a.Code == code, ct);
        if (viaMain is not null) return viaMain;

        var viaMainBarcode = await db.Articles.AsNoTracking()
            .FirstOrDefaultAsync(a => a.BusinessId == businessId && a.Barcode == code, ct);
        if (viaMainBarcode is not null) return viaMainBarcode;

        // Limited to this business; the same code may exist in another business.
        var owner = await db.ArticleBarcodes.AsNoTracking()
            .Where(b => b.BusinessId == businessId && b.Code == code)
            .Select(b => (Guid?)b.ArticleId).FirstOrDefaultAsync(ct);
        return owner is null ? null
            : await db.Articles.AsNoTracking().FirstOrDefaultAsync(a => a.Id == owner, ct);
    }

    private static async Task<IReadOnlyList<string>> CodesOfAsync(
        TelradorDbContext db, Guid articleId, CancellationToken ct) =>
        (await db.ArticleBarcodes.AsNoTracking().Where(b => b.ArticleId == articleId).ToListAsync(ct))
            .OrderBy(b => b.CreatedAt).ThenBy(b => b.Code, StringComparer.Ordinal)
            .Select(b => b.Code).ToList();

    /// <summary>
    /// Të gjitha barkodet shtesë, të grupuara sipas artikullit.
    /// </summary>
    public static async Task<Dictionary<Guid, IReadOnlyList<string>>> ByArticleAsync(
        TelradorDbContext db, CancellationToken ct) =>
        (await db.ArticleBarcodes.AsNoTracking().ToListAsync(ct))
            .GroupBy(b => b.ArticleId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g
                .OrderBy(b => b.CreatedAt).ThenBy(b => b.Code, StringComparer.Ordinal)
                .Select(b => b.Code).ToList());
}
