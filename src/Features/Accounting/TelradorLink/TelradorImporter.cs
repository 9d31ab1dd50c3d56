using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelvoBex.Application.Catalog;
using TelvoBex.Application.Coupons;
using TelvoBex.Domain.Entities;
using TelvoBex.Features.Catalog.Barcodes;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Accounting.TelradorLink;

/// <summary>
/// Applies a read of TELRADOR's list to the local database. Idempotent: a second pass over
/// unchanged data changes nothing. An item is rewritten only when its content hash
/// differs from the last one imported, so a row edited locally between two syncs is
/// not silently reverted.
/// </summary>
public sealed class TelradorImporter
{
    private readonly TelradorDbContext _db;
    private readonly TelradorLinkClient _client;
    private readonly ITelradorClock _clock;
    private readonly ILogger<TelradorImporter> _log;

    public TelradorImporter(TelradorDbContext db, TelradorLinkClient client, ITelradorClock clock, ILogger<TelradorImporter> logger)
    {
        _db = db;
        _client = client;
        _clock = clock;
        _log = logger;
    }

    /// <summary>
    /// Runs one sync in a fixed order: reference data, then articles, then coupons. Each stage
    /// saves on its own, so an exception in a later stage leaves the earlier stages committed.
    /// Returns counts plus the collected errors and warnings.
    /// </summary>
    public async Task<TelradorSyncResult> PullAsync(TelradorLinkCredentials link, CancellationToken ct)
    {
        // Anchors supply the business, branch, POS device and operator ids that imported rows are
        // attached to.
        var anchors = await AccountingBootstrap.EnsureAnchorsAsync(_db, ct);
        await AccountingBootstrap.EnsureStockStartedAsync(_db, ct);
        var errors = new List<string>();
        var warnings = new List<string>();

        var reference = await _client.ReadReferenceAsync(link, ct);
        await ImportReferenceAsync(reference, ct);

        var articles = await _client.ReadArticlesAsync(link, ct);
        var (aNew, aChanged) = await ImportArticlesAsync(articles, anchors.Business.Id, errors, ct);

        var coupons = await _client.ReadRecentCouponsAsync(link, ct);
        var (imported, updated, skipped) = await ImportCouponsAsync(coupons, anchors, errors, ct);

        // If 300 coupons come back and none of them were already known, the batch probably stops
        // short of older coupons that were never imported.
        if (coupons.Count >= 300 && skipped == 0 && updated == 0)
            warnings.Add($"TELRADOR dha vetëm {300} kuponët e fundit; kuponët më të vjetër nuk mund të lexohen.");

        // The audit entry and save happen only when something was imported or changed, so a repeat
        // sync over unchanged data writes nothing.
        if (imported + updated + aNew + aChanged > 0)
        {
            _db.AuditLogs.Add(new AuditLog
            {
                Action = "TelradorLink.Sync",
                EntityType = "TelradorLink",
                Details = $"coupons={imported} new, {updated} updated; articles={aNew} new, {aChanged} updated",
                At = _clock.UtcNow,
            });
            await _db.SaveChangesAsync(ct);
            _log.LogInformation("TELRADOR link: {Imported} coupon(s) imported, {Updated} updated, {Articles} article(s) new, {Changed} changed.",
                imported, updated, aNew, aChanged);
        }

        return new TelradorSyncResult(imported, updated, skipped, errors, aNew, aChanged, warnings);
    }

    // ---- reference: VAT rates, units of measure, categories -------------------------

    private async Task ImportReferenceAsync(CatalogReferenceDto reference, CancellationToken ct)
    {
        // Keys are compared case-insensitively, so two stored letters that differ only by case
        // make ToDictionaryAsync throw.
        var vatRates = await _db.VatRates.ToDictionaryAsync(v => v.Letter, StringComparer.OrdinalIgnoreCase, ct);
        foreach (var dto in reference.VatRates)
        {
            if (vatRates.TryGetValue(dto.Letter, out var mine))
            {
                mine.RatePercent = dto.RatePercent;
                mine.IsExempt = dto.IsExempt;
                mine.IsActive = dto.IsActive;
            }
            else
            {
                _db.VatRates.Add(new VatRate
                {
                    Letter = dto.Letter,
                    RatePercent = dto.RatePercent,
                    IsExempt = dto.IsExempt,
                    IsActive = dto.IsActive,
                });
            }
        }

        var units = await _db.UnitsOfMeasure.ToDictionaryAsync(u => u.Code, StringComparer.OrdinalIgnoreCase, ct);
        foreach (var dto in reference.Units)
        {
            if (units.TryGetValue(dto.Code, out var mine))
            {
                mine.Name = dto.Name;
                mine.Description = dto.Description;
                mine.IsActive = dto.IsActive;
            }
            else
            {
                _db.UnitsOfMeasure.Add(new UnitOfMeasure { Code = dto.Code, Name = dto.Name, Description = dto.Description, IsActive = dto.IsActive });
            }
        }

        var categories = await _db.Categories.ToDictionaryAsync(c => c.Code, StringComparer.OrdinalIgnoreCase, ct);
        foreach (var dto in reference.Categories)
        {
            if (categories.TryGetValue(dto.Code, out var mine))
            {
                mine.Name = dto.Name;
                mine.Description = dto.Description;
                mine.IsActive = dto.IsActive;
            }
            else
            {
                _db.Categories.Add(new Category { Code = dto.Code, Name = dto.Name, Description = dto.Description, IsActive = dto.IsActive });
            }
        }

        // Reference rows are saved before articles are read, so the letter and code values
        // articles use are already stored.
        if (_db.ChangeTracker.HasChanges())
            await _db.SaveChangesAsync(ct);
    }

    // ---- articles ------------------------------------------------------------------

    private async Task<(int New, int Changed)> ImportArticlesAsync(
        IReadOnlyList<ArticleDto> articles, Guid businessId, List<string> errors, CancellationToken ct)
    {
        if (articles.Count == 0) return (0, 0);
        var now = _clock.UtcNow;

        // One mark per imported article, keyed by the article id as text, holding the hash of the
        // last applied content.
        var marks = await _db.TelradorImports
            .Where(m => m.Kind == "article")
            .ToDictionaryAsync(m => m.TelradorKey, ct);
        var local = await _db.Articles.ToDictionaryAsync(a => a.Id, ct);
        // An article's barcodes are loaded once, grouped by article.
        var barcodes = (await _db.ArticleBarcodes.ToListAsync(ct))
            .GroupBy(b => b.ArticleId)
            .ToDictionary(g => g.Key, g => g.ToList());
        // This is a second, untracked read of every barcode, mapping each code to its owner across
        // all articles, so a code taken by another article is caught. ToDictionary throws if the
        // database already holds one code twice.
        var code2Article = (await _db.ArticleBarcodes.AsNoTracking().ToListAsync(ct))
            .ToDictionary(b => b.Code, b => b.ArticleId);

        int fresh = 0, changed = 0;
        foreach (var dto in articles)
        {
            // The same string form is used as TelradorKey when the mark is created below, so both must
            // stay in step.
            var key = dto.Id.ToString();
            // Everything behind the content hash, in one place, in the same order: dates,
            // prices, barcode lists and the promotion window alike. A field missing here
            // would not be imported on a later sync (and would not even be detectable).
            var hash = Hash(dto.Sku, dto.Barcode, dto.Code, dto.Name, dto.UnitPriceMinor,
                dto.VatLetter, dto.VatLetterPending, dto.VatLetterWhenPayer, dto.UnitCode, dto.CategoryCode,
                dto.IsActive, dto.CreatedAt, dto.PromoEnabled, dto.PromoPriceMinor,
                dto.PromoStartsOn, dto.PromoEndsOn, dto.PromoDailyFrom, dto.PromoDailyTo, dto.PromoWeekdays,
                string.Join('|', dto.Barcodes ?? []));
            marks.TryGetValue(key, out var mark);
            // Skips only when the hash matches and the local row still exists. A locally deleted
            // article with an unchanged hash is re-created here rather than skipped.
            if (mark is not null && mark.Hash == hash && local.ContainsKey(dto.Id)) continue;

            if (!local.TryGetValue(dto.Id, out var article))
            {
                article = new Article { Id = dto.Id, BusinessId = businessId };
                _db.Articles.Add(article);
                local[dto.Id] = article;
                fresh++;
            }
            else
            {
                // Counted as changed even when the reason was a missing mark, not a content
                // change.
                changed++;
            }

            article.Sku = dto.Sku;
            article.Barcode = dto.Barcode;
            article.Code = dto.Code;
            article.Name = dto.Name;
            article.UnitPriceMinor = dto.UnitPriceMinor;
            article.VatLetter = dto.VatLetter;
            article.VatLetterPending = dto.VatLetterPending;
            article.VatLetterWhenPayer = dto.VatLetterWhenPayer;
            article.UnitCode = dto.UnitCode;
            article.CategoryCode = dto.CategoryCode;
            article.IsActive = dto.IsActive;
            article.CreatedAt = dto.CreatedAt;
            article.PromoEnabled = dto.PromoEnabled;
            article.PromoPriceMinor = dto.PromoPriceMinor;
            article.PromoStartsOn = dto.PromoStartsOn;
            article.PromoEndsOn = dto.PromoEndsOn;
            article.PromoDailyFrom = dto.PromoDailyFrom;
            article.PromoDailyTo = dto.PromoDailyTo;
            article.PromoWeekdays = dto.PromoWeekdays;

            // The article's barcodes follow the master list.
            barcodes.TryGetValue(dto.Id, out var mine);
            mine ??= [];
            // The primary barcode is stored on the article itself, so it is left out of the extra
            // rows, along with blanks and duplicates. A row equal to the primary barcode is
            // therefore removed as stale.
            var wanted = (dto.Barcodes ?? [])
                .Where(c => !string.IsNullOrWhiteSpace(c) && c != dto.Barcode)
                .Distinct().ToList();
            // ToList takes a snapshot because mine is modified inside the loop.
            foreach (var stale in mine.Where(b => !wanted.Contains(b.Code)).ToList())
            {
                _db.ArticleBarcodes.Remove(stale);
                code2Article.Remove(stale.Code);
                mine.Remove(stale);
            }
            var blocked = false;
            foreach (var code in wanted.Where(c => mine.All(b => b.Code != c)))
            {
                if (code2Article.TryGetValue(code, out var owner) && owner != dto.Id)
                {
                    errors.Add($"Barkodi {code} i artikullit «{dto.Name}» e ka tashmë një artikull tjetër; nuk u shtua.");
                    blocked = true;
                    continue;
                }
                var row = new ArticleBarcode { BusinessId = businessId, ArticleId = dto.Id, Code = code, CreatedAt = now };
                _db.ArticleBarcodes.Add(row);
                mine.Add(row);
                code2Article[code] = dto.Id;
            }
            barcodes[dto.Id] = mine;

            if (mark is null)
            {
                // ImportedAt is set only on the first import; later passes move UpdatedAt alone.
                mark = new TelradorImport { Kind = "article", TelradorKey = key, LocalId = dto.Id, ImportedAt = now };
                _db.TelradorImports.Add(mark);
                marks[key] = mark;
            }
            // A barcode left out for being taken keeps the hash unmatched, so the next sync retries it.
            mark.Hash = blocked ? string.Empty : hash;
            mark.UpdatedAt = now;
        }
        if (_db.ChangeTracker.HasChanges())
            await _db.SaveChangesAsync(ct);
        // Clears the tracker so the article and barcode graph is not carried into the coupon
        // stage. Entities loaded above are detached after this point.
        _db.ChangeTracker.Clear();
        return (fresh, changed);
    }

    // ---- coupons -------------------------------------------------------------------

    private async Task<(int Imported, int Updated, int Skipped)> ImportCouponsAsync(
        IReadOnlyList<CouponDto> coupons, ImportAnchors anchors, List<string> errors, CancellationToken ct)
    {
        if (coupons.Count == 0) return (0, 0, 0);
        var now = _clock.UtcNow;

        // Only marks for the coupons in this batch are loaded. Distinct keeps the query list
        // short, and ToDictionaryAsync throws on duplicate stored keys.
        var keys = coupons.Select(c => c.Nuikf).Distinct().ToList();
        var marks = await _db.TelradorImports
            .Where(m => m.Kind == "coupon" && keys.Contains(m.TelradorKey))
            .ToDictionaryAsync(m => m.TelradorKey, ct);

        // Coupon numbers already held under a different fiscalisation key (TELRADOR gave the
        // register a new one), and the rest of the register by number: a coupon whose
        // number is already there would break the unique index at save time.
        var numbers = coupons.Select(c => c.CouponNumber).Distinct().ToList();
        var held = await _db.Coupons.AsNoTracking()
            .Where(c => c.PosDeviceId == anchors.Pos.Id && numbers.Contains(c.CouponNumber))
            .Select(c => new { c.CouponNumber, c.Nuikf })
            .ToListAsync(ct);
        var byNumber = held.ToDictionary(c => c.CouponNumber, c => c.Nuikf);

        var localArticles = await _db.Articles.AsNoTracking()
            .Select(a => new { a.Id, a.Name, a.UnitCode })
            .ToListAsync(ct);
        var existingIds = localArticles.Select(a => a.Id).ToHashSet();
        // Name as a fallback for lines that carry no TELRADOR reference. Unique names only,
        // never several.
        var byName = localArticles
            .GroupBy(a => a.Name.Trim().ToUpperInvariant())
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.First());

        int imported = 0, updated = 0, skipped = 0;
        // Coupons are processed oldest first, with ties broken by number, so inserts follow issue
        // order.
        foreach (var dto in coupons.OrderBy(c => c.IssuedAt).ThenBy(c => c.CouponNumber))
        {
            // Only the fields TELRADOR changes after issue go into the coupon hash. Differences in
            // lines, totals or payments are never detected or re-applied.
            var hash = Hash(dto.TransmitStatus, dto.AtkTransactionId, dto.AtkMessage, dto.LastTransmitError, dto.QrPayload);
            if (marks.TryGetValue(dto.Nuikf, out var mark))
            {
                if (mark.Hash == hash)
                {
                    skipped++;
                    continue;
                }
                // Already here, and TELRADOR says something new about it (a cancellation, an ATK
                // number). Update the parts TELRADOR owns; the register's own content stays.
                var existing = await _db.Coupons.FirstOrDefaultAsync(c => c.Id == mark.LocalId, ct);
                // Counted neither as updated nor as skipped.
                if (existing is null)
                {
                    // The mark remembers a coupon that is no longer here. Importing it
                    // again would mean re-creating it; better left to an operator.
                    errors.Add($"Kuponi {dto.CouponNumber}: shënimi i importit nuk ka kupon; u la.");
                    continue;
                }
                existing.TransmitStatus = dto.TransmitStatus;
                existing.AtkTransactionId = dto.AtkTransactionId;
                existing.AtkMessage = dto.AtkMessage;
                existing.LastTransmitError = dto.LastTransmitError;
                existing.QrPayload = dto.QrPayload;
                mark.Hash = hash;
                mark.UpdatedAt = now;
                updated++;
                continue;
            }

            // byNumber only holds coupons of this POS device, matching the unique index the check
            // guards.
            if (byNumber.TryGetValue(dto.CouponNumber, out var otherKey))
            {
                // An unmarked coupon whose number and key both match is treated as already
                // imported, and only its mark is restored.
                if (otherKey == dto.Nuikf)
                {
                    // No mark, but the same number literally: a previous import recorded
                    // the coupon and lost the mark. Recording it is the idempotent thing
                    // to do; importing the lines again is not.
                    _db.TelradorImports.Add(new TelradorImport
                    {
                        Kind = "coupon", TelradorKey = dto.Nuikf, LocalId = dto.Id,
                        ImportedAt = now, UpdatedAt = now, Hash = hash,
                    });
                    skipped++;
                    continue;
                }
                // Counted in no total.
                errors.Add($"Kuponi {dto.CouponNumber}: ka një numër që e ka tashmë një kupon tjetër; nuk u importua.");
                continue;
            }

            var coupon = new Coupon
            {
                Id = dto.Id,
                BusinessId = anchors.Business.Id,
                BranchId = anchors.Branch.Id,
                PosDeviceId = anchors.Pos.Id,
                OperatorId = anchors.Operator.Id,
                CouponNumber = dto.CouponNumber,
                DailyNumber = dto.DailyNumber,
                Nuikf = dto.Nuikf,
                Type = dto.Type,
                IssuedAt = dto.IssuedAt,
                IssuedAtUnix = dto.IssuedAt.ToUnixTimeSeconds(),
                TotalMinor = dto.TotalMinor,
                TotalTaxMinor = dto.TotalTaxMinor,
                TotalNoTaxMinor = dto.TotalNoTaxMinor,
                TotalDiscountMinor = dto.TotalDiscountMinor,
                TotalDiscountLabel = dto.TotalDiscountLabel,
                IsOffline = dto.IsOffline,
                TransmitStatus = dto.TransmitStatus,
                AtkTransactionId = dto.AtkTransactionId,
                AtkMessage = dto.AtkMessage,
                LastTransmitError = dto.LastTransmitError,
                ReferenceCouponNumber = dto.ReferenceCouponNumber,
                CancelReason = dto.CancelReason,
                TaxBlockCode = dto.TaxBlockCode,
                TaxBlockCouponNo = dto.TaxBlockCouponNo,
                QrPayload = dto.QrPayload,
                CreatedAt = now,
            };
            foreach (var line in dto.Lines)
            {
                // A TELRADOR article reference is kept only if that article exists locally. The name
                // fallback applies only to lines with no reference at all, not to lines whose
                // reference is unknown.
                Guid? articleId = line.ArticleId is { } id && existingIds.Contains(id) ? id : null;
                if (articleId is null && line.ArticleId is null
                    && byName.TryGetValue(line.Name.Trim().ToUpperInvariant(), out var sure))
                {
                    articleId = sure.Id;
                }
                coupon.Lines.Add(new CouponLine
                {
                    LineNo = line.LineNo,
                    Name = line.Name,
                    UnitCode = line.UnitCode,
                    Quantity = line.Quantity,
                    UnitPriceMinor = line.UnitPriceMinor,
                    LineTotalMinor = line.LineTotalMinor,
                    LineTotalMicro = line.LineTotalMicro,
                    VatLetter = line.VatLetter,
                    CategoryCode = line.CategoryCode,
                    DiscountLabel = line.DiscountLabel,
                    DiscountMinor = line.DiscountMinor,
                    DiscountMicro = line.DiscountMicro,
                    ArticleId = articleId,
                });
            }
            foreach (var payment in dto.Payments)
                coupon.Payments.Add(new CouponPayment { Method = payment.Method, AmountMinor = payment.AmountMinor });
            foreach (var group in dto.TaxGroups)
                coupon.TaxGroups.Add(new CouponTaxGroup { VatLetter = group.VatLetter, TotalForTaxMinor = group.TotalForTaxMinor, TotalTaxMinor = group.TotalTaxMinor });

            _db.Coupons.Add(coupon);
            _db.TelradorImports.Add(new TelradorImport
            {
                Kind = "coupon", TelradorKey = dto.Nuikf, LocalId = dto.Id,
                ImportedAt = now, UpdatedAt = now, Hash = hash,
            });
            // Records the number just added, so a second coupon with the same number later in this
            // batch is reported instead of failing the save.
            byNumber[dto.CouponNumber] = dto.Nuikf;
            imported++;
        }
        // One save covers every coupon, line, payment, tax group and mark, so a failure writes
        // none of this batch.
        if (_db.ChangeTracker.HasChanges())
            await _db.SaveChangesAsync(ct);
        // Coupons are the biggest objects in a register; one save of the sync is not a
        // reason to keep a tracker graph this size after it has been materialised.
        _db.ChangeTracker.Clear();
        return (imported, updated, skipped);
    }

    private static string Hash(params object?[] parts)
    {
        // Parts are joined with the unit separator and formatted with the invariant culture, so a
        // decimal or date hashes the same on any machine. A null becomes a fixed marker so it
        // still keeps its position. Reordering or inserting parts changes every hash and forces
        // one full re-import.
        var joined = string.Join('\u001F', parts.Select(p => p is IFormattable f
            ? f.ToString(null, CultureInfo.InvariantCulture)
            : p?.ToString() ?? "∅"));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(joined)));
    }
}
