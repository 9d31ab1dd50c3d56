using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Market;

/// <summary>
/// Të dhënat tregtare të artikullit (neto + marka) për {Article}. Neto ruhet si
/// milinjësi (1 kg = 1000) — jo double.
/// Marka: zgjidhje nga lista e markave të ruajtura (pa typo); e re ruhet e pastruar, deri në 80 shenja.
/// </summary>
public sealed class MarketArticleInfoService(TelradorDbContext db, ITelradorClock clock)
{
    public const string AuditAction = "Market.ArticleInfo";

    public async Task<IReadOnlyList<MarketArticleInfoDto>> ListAsync(CancellationToken ct = default)
    {
        var rows = await db.Set<MarketArticleInfo>().AsNoTracking().ToListAsync(ct);
        return rows.Select(Dto).ToList();
    }

    /// <summary>Markat e ruajtura, renditur — listë zgjedhjeje pa typo.</summary>
    public async Task<IReadOnlyList<string>> BrandsAsync(CancellationToken ct = default)
    {
        var rows = await db.Set<MarketArticleInfo>().AsNoTracking()
            .Where(x => x.Brand != null).Select(x => x.Brand!).ToListAsync(ct);
        // Brands that differ only in letter case are listed once.
        return rows.Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(b => b, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public async Task<MarketArticleInfoDto?> SetAsync(Guid articleId, SetMarketArticleInfoRequest r,
        Guid? operatorId, CancellationToken ct = default)
    {
        string? known = null;
        var article = await db.Articles.AsNoTracking().FirstOrDefaultAsync(a => a.Id == articleId, ct);
        if (article is null)
        {
            // An unknown article yields null rather than an exception, unlike invalid input.
            return null;
        }

        // ── Validim para ruajtjes: njësia e panjohur ose sasia jashtë kufijve refuzohet.
        long? milli = null;
        var unit = (string?)null;
        if (r.NetQuantity is { } qty)
        {
            var q = qty;
            unit = r.NetUnit?.Trim().ToLowerInvariant();
            // The unit is trimmed and lower-cased before the lookup, so " KG " is accepted and
            // stored as "kg"; a quantity with no unit fails.
            if (unit is null || !NetUnits.All.ContainsKey(unit))
            {
                throw new ArgumentException("Zgjidhni njësinë e sasisë neto: g, kg, ml, l ose copë.");
            }
            // Zero, negatives and anything over 100000 in the chosen unit are rejected before
            // anything is read or written.
            if (q <= 0 || q > 100_000)
            {
                throw new ArgumentException("Sasia neto duhet të jetë mbi zero.");
            }
            // 2.5 kg is stored as 2500 and 0.125 l as 125; a fourth decimal is rounded away from
            // zero, so 0.0005 becomes 1.
            milli = Convert.ToInt64(Math.Round(q * 1000m, MidpointRounding.AwayFromZero));
        }

        // Zgjedhje pa typo: teksti që përputhet (pa dallim shkronjash) me një markë të ruajtur merr emrin e saj ekzakt.
        // Markë e re: ruhet teksti i pastruar, deri në 80 shenja.
        var brand = string.IsNullOrWhiteSpace(r.Brand) ? null : r.Brand.Trim() is var t && t.Length > 80 ? t[..80] : r.Brand.Trim();
        if (brand is not null)
        {
            var brands = await BrandsAsync(ct);
            // A case-insensitive match replaces the typed text with the stored spelling, so "coca"
            // reuses "Coca" and no near-duplicate brand is created.
            known = brands.FirstOrDefault(x => string.Equals(x, brand, StringComparison.CurrentCultureIgnoreCase));
            brand = known ?? brand;
        }
        var row = await db.Set<MarketArticleInfo>().FirstOrDefaultAsync(x => x.ArticleId == articleId, ct);

        // Nothing stored and nothing sent: return an empty result without adding a row or an audit
        // entry.
        if (row is null && milli is null && brand is null)
        {
            return new MarketArticleInfoDto(articleId, null, null, null);
        }

        if (row is null)
        {
            row = new MarketArticleInfo { ArticleId = articleId };
            db.Add(row);
        }
        // The audit entry is written only when at least one value differs, so repeating the same
        // request saves only the timestamp.
        if (row.NetQuantityMilli != milli
            || row.NetUnit != unit || row.Brand != brand)
        {
            db.AuditLogs.Add(new AuditLog
            {
                Action = AuditAction,
                EntityType = "Article",
                EntityId = articleId.ToString(),
                OperatorId = operatorId,
                At = clock.UtcNow,
                Details = $"emri={article.Name.Replace(';', ',')};" +
                          $"neto={(milli is null ? "" : $"{milli / 1000m} {unit}")};" +
                          $"marka={brand?.Replace(';', ',')}",
            });
        }

        row.NetQuantityMilli = milli;
        row.NetUnit = unit;
        row.Brand = brand;
        row.UpdatedAt = clock.UtcNow;
        await db.SaveChangesAsync(ct);
        return Dto(row);
    }

    private static MarketArticleInfoDto Dto(MarketArticleInfo x) => new(
        x.ArticleId, x.NetQuantityMilli is { } m ? m / 1000m : null, x.NetUnit, x.Brand);
}
