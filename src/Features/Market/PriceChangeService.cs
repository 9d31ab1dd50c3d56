using TelvoBex.Application.Catalog;
using TelvoBex.Application.Cloud;
using TelvoBex.Domain.Entities;
using TelvoBex.Features.Purchases;
using TelvoBex.Hosting;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

using Microsoft.EntityFrameworkCore;

namespace TelvoBex.Features.Market;

/// <summary>
/// Mass pricing: grouped prices in, and back out.
///
/// Every change is one <see cref="PriceChangeBatch"/> — the rule, when, by whom, and a
/// per-article line that carries the <i>exact</i> prior price. Undo therefore has to
/// restore exact prices, but an article's price is also edited one at a time from the
/// product card; an undo that overwrote those unconditionally would silently trample
/// them. So each line records the price the batch set, and undo only moves an article
/// still at that price, reporting how many it left alone.
///
/// Changed prices go to the cloud as soon as they change (best effort), an undo goes
/// out the same way, and every change is an audit entry.
/// </summary>
public sealed class PriceChangeService
{
    /// <summary>Upper bound per change (the selection is per group/search, which can be big).</summary>
    public const int MaxPerChange = 2000;

    public const string AppliedAction = "Market.PricesChanged";

    public const string UndoneAction = "Market.PricesChangeUndone";

    /// <summary>A change planned for a later date; nothing is touched until it runs.</summary>
    public const string PlannedAction = "Market.PricesPlanned";

    public const string PlannedAppliedAction = "Market.PlannedPricesApplied";

    public const string PlannedCancelledAction = "Market.PlannedPricesCancelled";

    /// <summary>How far ahead a change can be planned.</summary>
    public const int MaxDaysAhead = 366;

    private readonly TelradorDbContext _db;

    private readonly ICatalogService _catalog;

    private readonly ICloudCatalogSyncService _cloudCatalog;

    private readonly ITelradorClock _clock;

    private readonly ILogger<PriceChangeService> _logger;

    private readonly AgentProfile? _profile;

    public PriceChangeService(
        TelradorDbContext db,
        ICatalogService catalog,
        ICloudCatalogSyncService cloudCatalog,
        ITelradorClock clock,
        ILogger<PriceChangeService> logger,
        AgentProfile? profile = null)
    {
        _db = db;
        _catalog = catalog;
        _cloudCatalog = cloudCatalog;
        _clock = clock;
        _logger = logger;
        _profile = profile;
    }

    /// <summary>Active articles with their last supplier cost where purchases run, sorted by name.</summary>
    public async Task<IReadOnlyList<PriceArticleDto>> ArticlesAsync(CancellationToken ct = default)
    {
        var articles = await _catalog.ListArticlesAsync(activeOnly: true, ct: ct);
        var costs = await LastCostsAsync(ct);
        // Per-article brand, where one is set.
        var brands = await _db.Set<MarketArticleInfo>().AsNoTracking()
            .Where(x => x.Brand != null)
            .ToDictionaryAsync(x => x.ArticleId, x => x.Brand!, ct);

        return articles
            .Select(a =>
            {
                // Articles never bought get null cost fields.
                costs.TryGetValue(a.Id, out var last);
                return new PriceArticleDto(a.Id, a.Name, a.Code, a.Sku, a.UnitCode,
                    a.CategoryCode, a.VatLetter, a.UnitPriceMinor, a.PromoActive,
                    last?.Cost, last?.Net, last?.SupplierId, last?.SupplierName, last?.Date,
                    brands.GetValueOrDefault(a.Id));
            })
            .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>What a rule would do to each article — nothing is saved.</summary>
    public async Task<IReadOnlyList<PricePreviewRowDto>> PreviewAsync(
        IReadOnlyList<Guid> articleIds, PriceRule rule, CancellationToken ct = default)
    {
        PriceRules.Check(rule);
        var ids = Ids(articleIds);
        // Inactive articles are included here, so a preview can still reprice a selected article
        // that has been deactivated.
        var articles = (await _catalog.ListArticlesAsync(activeOnly: false, ct: ct))
            .Where(a => ids.Contains(a.Id)).ToList();
        var costs = await LastCostsAsync(ct);
        // Rates are keyed by VAT letter. An unknown letter gives 0%, so no VAT is taken out.
        var vat = await _db.VatRates.AsNoTracking().ToDictionaryAsync(v => v.Letter, v => v.RatePercent, ct);

        return articles
            .Select(a =>
            {
                costs.TryGetValue(a.Id, out var last);
                var (newPrice, note) = PriceRules.Apply(rule, a.UnitPriceMinor,
                    last is null ? null : (last.Cost, last.Net), vat.GetValueOrDefault(a.VatLetter));
                // A rule that lands on the same price (rounding) is "no change".
                if (newPrice == a.UnitPriceMinor) note = "Pa ndryshim";
                return new PricePreviewRowDto(a.Id, a.Name, a.UnitPriceMinor,
                    note is null ? newPrice : null, last?.Cost,
                    Markup(newPrice ?? a.UnitPriceMinor, last, vat.GetValueOrDefault(a.VatLetter)), note);
            })
            .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Preview, then apply in one transaction. Returns the batch (undo uses its id).</summary>
    public async Task<PriceChangeBatchDto> ApplyAsync(IReadOnlyList<Guid> articleIds,
        PriceRule rule, Guid? operatorId, CancellationToken ct = default, string? startsOn = null)
    {
        // The date is checked before the preview. A bad date fails before any work is done.
        var day = PlannedDay(startsOn);
        // Apply uses exactly what the preview shows — preview and apply never disagree.
        var preview = (await PreviewAsync(articleIds, rule, ct))
            .Where(r => r.NewPriceMinor is not null).ToList();
        if (preview.Count == 0) throw new ArgumentException("Asnjë çmim nuk ndryshon me këtë rregull.");

        // Only rows without a note have a new price. These are exactly the rows filtered just
        // above.
        var prices = preview.Select(r => (r.ArticleId, r.NewPriceMinor!.Value)).ToList();
        return day is null
            ? await ApplyPricesAsync(prices, PriceRules.Describe(rule), operatorId, ct)
            : await PlanAsync(prices, PriceRules.Describe(rule), day, operatorId, ct);
    }

    /// <summary>
    /// Validate a batch's effective date. Today (or an empty value) means "now" — returns
    /// <c>null</c>, which the caller takes as an immediate change. A future date must be a
    /// real day within <see cref="MaxDaysAhead"/> days. A past date is refused outright,
    /// so nothing is ever back-dated silently.
    /// </summary>
    private string? PlannedDay(string? startsOn)
    {
        if (string.IsNullOrWhiteSpace(startsOn)) return null;
        if (!DateOnly.TryParseExact(startsOn.Trim(), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var day))
            throw new ArgumentException("Data e fillimit nuk është e vlefshme.");

        var today = DateOnly.FromDateTime(_clock.LocalNow.DateTime);
        // Comparison is against the local calendar day, not the UTC one.
        if (day < today) throw new ArgumentException("Data e fillimit ka kaluar.");
        // With MaxDaysAhead 366, on 2025-01-10 the latest date allowed is 2026-01-11.
        if (day > today.AddDays(MaxDaysAhead))
            throw new ArgumentException("Çmimet planifikohen deri në një vit përpara.");

        // Today returns null, so a change dated today is applied at once, not put on the shelf.
        return day == today ? null : day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Put a change on the shelf instead of the till: the batch and its lines are written
    /// now, the prices move when <see cref="ApplyDueAsync"/> runs on that day or later.
    /// </summary>
    private async Task<PriceChangeBatchDto> PlanAsync(
        IReadOnlyList<(Guid ArticleId, long Price)> prices, string description,
        string day, Guid? operatorId, CancellationToken ct)
    {
        var ids = prices.Select(p => p.ArticleId).ToList();
        var current = await _db.Articles.AsNoTracking()
            .Where(a => ids.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => a.UnitPriceMinor, ct);

        var batch = new PriceChangeBatch
        {
            At = _clock.UtcNow, OperatorId = operatorId,
            Rule = description, Count = prices.Count, PlannedFor = day,
        };
        foreach (var (articleId, price) in prices)
            _db.Add(new PriceChangeLine
            {
                BatchId = batch.Id, ArticleId = articleId,
                OldPriceMinor = current.GetValueOrDefault(articleId),
                NewPriceMinor = price,
            });
        _db.Add(batch);
        _db.AuditLogs.Add(new AuditLog()
        {
            Action = PlannedAction, EntityType = "Market", EntityId = batch.Id.ToString(),
            OperatorId = operatorId, At = _clock.UtcNow,
            Details = $"{batch.Rule} · {batch.Count} artikuj · nga {day}",
        });
        await _db.SaveChangesAsync(ct);
        // Reading the batch back through BatchesAsync gives the same shape the list shows, with
        // the operator name filled in.
        return (await BatchesAsync(ct)).First(b => b.Id == batch.Id);
    }

    /// <summary>
    /// Run the changes whose date has come, oldest first. Each batch is its own
    /// transaction: one whose price the catalog rejects is held back and reported,
    /// the rest still run.
    /// </summary>
    public async Task<int> ApplyDueAsync(CancellationToken ct = default)
    {
        var today = _clock.LocalNow.ToString("yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture);
        // PlannedFor is a "yyyy-MM-dd" string, so ordinal comparison matches calendar order. The
        // date test runs in memory after loading the open batches. Batches with the same day run
        // in the order they were recorded.
        var due = (await _db.Set<PriceChangeBatch>()
                .Where(b => b.PlannedFor != null && b.AppliedAt == null && b.CancelledAt == null)
                .ToListAsync(ct))
            .Where(b => string.CompareOrdinal(b.PlannedFor, today) <= 0)
            .OrderBy(b => b.PlannedFor, StringComparer.Ordinal).ThenBy(b => b.At)
            .ToList();

        var applied = 0;
        foreach (var batch in due)
        {
            var lines = await _db.Set<PriceChangeLine>().Where(l => l.BatchId == batch.Id)
                .ToListAsync(ct);
            // The price the article actually has now: it becomes the line's prior price,
            // so an undo goes back to what was there when the change ran.
            var current = await _db.Articles.AsNoTracking()
                .Where(a => lines.Select(l => l.ArticleId).Contains(a.Id))
                .ToDictionaryAsync(a => a.Id, a => a.UnitPriceMinor, ct);

            // Each batch has its own transaction, so a price the catalog rejects rolls back only
            // this batch's articles.
            await using var tx = await _db.Database.BeginTransactionAsync(ct);
            var set = 0;
            try
            {
                foreach (var line in lines)
                {
                    // If the article no longer exists, or already has the target price, the line
                    // is left as it is and not counted. The batch's final Count is only the prices
                    // this run actually moved.
                    if (!current.TryGetValue(line.ArticleId, out var now) || now == line.NewPriceMinor)
                        continue;
                    // The line is tracked, so this new prior price is saved with the batch below.
                    // An undo then returns to the price found on the day of the run, not the one
                    // seen when the change was planned.
                    line.OldPriceMinor = now;
                    await SetPriceAsync(line.ArticleId, line.NewPriceMinor, ct);
                    set++;
                }
            }
            catch (ArgumentException ex)
            {
                // Rolling back alone would leave the edited lines tracked. The next batch's
                // SaveChanges would then write them. Clearing the tracker drops them. It also
                // detaches this batch, so it stays unapplied and is tried again on the next run.
                await tx.RollbackAsync(ct);
                // Clearing the tracker also drops the tracked entities of batches already
                // committed in this loop. That is harmless because their changes are saved.
                // The batches still to come are attached again so their outcome is saved.
                _db.ChangeTracker.Clear();
                _db.AttachRange(due.Skip(due.IndexOf(batch) + 1));
                _logger.LogWarning("Planned price change {Batch} is held back: {Reason}",
                    batch.Id, ex.Message);
                continue;
            }

            batch.AppliedAt = _clock.UtcNow;
            batch.Count = set;
            _db.AuditLogs.Add(new AuditLog()
            {
                Action = PlannedAppliedAction, EntityType = "Market",
                EntityId = batch.Id.ToString(), At = _clock.UtcNow,
                Details = $"{batch.Rule} · {set} artikuj · nga {batch.PlannedFor}",
            });
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            applied++;
        }

        // There is one push for all batches in the run, made only after they are committed. A
        // failed push never undoes a committed batch.
        if (applied > 0) await PushToCloudAsync(ct);
        return applied;
    }

    /// <summary>
    /// Take a waiting change off the board. Nothing was changed, so there is nothing to
    /// undo — the batch just closes, with its own audit entry.
    /// </summary>
    public async Task<PriceChangeBatchDto?> CancelPlannedAsync(Guid batchId, Guid? operatorId,
        CancellationToken ct = default)
    {
        var batch = await _db.Set<PriceChangeBatch>().FirstOrDefaultAsync(b => b.Id == batchId, ct);
        if (batch is null) return null;
        // Only a waiting batch can be cancelled. One that has been applied must be undone instead.
        if (!batch.Waiting)
            throw new ArgumentException(batch.CancelledAt is not null
                ? "Ky ndryshim është anuluar tashmë." : "Ky ndryshim nuk pret më: përdorni “Kthe mbrapsht”.");

        batch.CancelledAt = _clock.UtcNow;
        batch.CancelledBy = operatorId;
        _db.AuditLogs.Add(new AuditLog()
        {
            Action = PlannedCancelledAction, EntityType = "Market",
            EntityId = batch.Id.ToString(), OperatorId = operatorId, At = _clock.UtcNow,
            Details = batch.Rule + " · nga " + batch.PlannedFor,
        });
        await _db.SaveChangesAsync(ct);
        return (await BatchesAsync(ct)).FirstOrDefault(b => b.Id == batch.Id)
            ?? new PriceChangeBatchDto(
                batch.Id, batch.At,
                batch.OperatorId is { } o
                    ? await _db.Operators.AsNoTracking().Where(x => x.Id == o).Select(x => x.Name).FirstOrDefaultAsync(ct)
                    : null,
                batch.Rule, batch.Count, batch.UndoneAt,
                batch.PlannedFor, batch.AppliedAt, batch.CancelledAt);
    }

    /// <summary>Set explicit target prices in one transaction, log it as a batch, push.</summary>
    public async Task<PriceChangeBatchDto> ApplyPricesAsync(
        IReadOnlyList<(Guid ArticleId, long Price)> prices, string description,
        Guid? operatorId, CancellationToken ct = default)
    {
        var ids = prices.Select(p => p.ArticleId).ToList();
        var current = await _db.Articles.AsNoTracking()
            .Where(a => ids.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => a.UnitPriceMinor, ct);

        // Articles that are not found, and those already at the target price, are dropped. The
        // batch and its lines cover only real changes.
        var changes = prices.Where(p => current.TryGetValue(p.ArticleId, out var now) && now != p.Price).ToList();
        if (changes.Count == 0) throw new ArgumentException("Asnjë çmim nuk ndryshon.");

        var batch = new PriceChangeBatch { At = _clock.UtcNow, OperatorId = operatorId, Rule = description, Count = changes.Count };
        var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            foreach (var (articleId, price) in changes)
            {
                await SetPriceAsync(articleId, price, ct);
                _db.Add(new PriceChangeLine
                {
                    BatchId = batch.Id, ArticleId = articleId,
                    OldPriceMinor = current[articleId], NewPriceMinor = price,
                });
            }
            _db.Add(batch);
            _db.AuditLogs.Add(new AuditLog()
            {
                Action = AppliedAction, EntityType = "Market", EntityId = batch.Id.ToString(),
                OperatorId = operatorId, At = _clock.UtcNow,
                Details = $"{batch.Rule} · {batch.Count} artikuj",
            });
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            // The push comes after the commit and cannot throw. The local change stands even when
            // the network is down.
            await PushToCloudAsync(ct);
            return (await BatchesAsync(ct)).First(b => b.Id == batch.Id);
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    public async Task<IReadOnlyList<PriceChangeBatchDto>> BatchesAsync(CancellationToken ct = default)
    {
        var batches = await _db.Set<PriceChangeBatch>().AsNoTracking().ToListAsync(ct);
        var names = await _db.Operators.AsNoTracking()
            .ToDictionaryAsync(o => o.Id, o => o.Name, ct);

        // Shelf first (what is coming, nearest date first), then the last fifty changes.
        return batches
            .Where(b => b.Waiting).OrderBy(b => b.PlannedFor, StringComparer.Ordinal)
            .Concat(batches.Where(b => !b.Waiting).OrderByDescending(b => b.AppliedAt ?? b.At).Take(50))
            .Select(b => new PriceChangeBatchDto(
                b.Id, b.At, b.OperatorId is { } o ? names.GetValueOrDefault(o) : null,
                b.Rule, b.Count, b.UndoneAt,
                b.PlannedFor, b.AppliedAt, b.CancelledAt))
            .ToList();
    }

    /// <summary>Put every article the batch set back to its prior price — unless the price has moved since.</summary>
    public async Task<PriceUndoResultDto?> UndoAsync(Guid batchId, Guid? operatorId, CancellationToken ct = default)
    {
        var batch = await _db.Set<PriceChangeBatch>().FirstOrDefaultAsync(b => b.Id == batchId, ct);
        if (batch is null) return null;
        if (batch.UndoneAt is not null) throw new ArgumentException("Ky ndryshim është kthyer tashmë.");
        if (batch.Waiting || batch.CancelledAt is not null)
            throw new ArgumentException("Ky ndryshim nuk është zbatuar: një i planifikuar anulohet.");

        var lines = await _db.Set<PriceChangeLine>().AsNoTracking()
            .Where(l => l.BatchId == batchId).ToListAsync(ct);
        var current = await _db.Articles.AsNoTracking()
            .Where(a => lines.Select(l => l.ArticleId).Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => a.UnitPriceMinor, ct);

        var restored = 0; var skipped = 0;
        var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            foreach (var line in lines)
            {
                // Only what the batch set. Anything edited since stays as it is now.
                if (!current.TryGetValue(line.ArticleId, out var now) || now != line.NewPriceMinor)
                {
                    skipped++;
                    continue;
                }
                await SetPriceAsync(line.ArticleId, line.OldPriceMinor, ct);
                restored++;
            }
            // The batch is marked undone even when every line was skipped. It cannot be undone a
            // second time.
            batch.UndoneAt = _clock.UtcNow;
            batch.UndoneBy = operatorId;
            _db.AuditLogs.Add(new AuditLog()
            {
                Action = UndoneAction, EntityType = "Market", EntityId = batch.Id.ToString(),
                OperatorId = operatorId, At = _clock.UtcNow,
                Details = $"{batch.Rule} · {restored} kthyer, {skipped} të ndryshuar më pas",
            });
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            // Nothing is pushed when no price went back.
            if (restored > 0) await PushToCloudAsync(ct);
            return new PriceUndoResultDto(restored, skipped);
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    /// <summary>One article's price through the catalog's own validation, so the rules live in one place.</summary>
    private async Task SetPriceAsync(Guid articleId, long price, CancellationToken ct)
    {
        var a = await _catalog.GetArticleAsync(articleId, ct)
            ?? throw new ArgumentException("Artikulli nuk u gjet.");
        // Everything else travels as it is — a mass change is about the price, never
        // about stripping unit, category or promotion from the article. Code and
        // barcode pass through unchanged too.
        try
        {
            // pushToCloud is off so a change to many articles does not push once per article. The
            // callers push once, after commit.
            await _catalog.UpdateArticleAsync(articleId, new UpsertArticleRequest(
                a.BusinessId, a.Sku, a.Name, price, a.VatLetter, a.UnitCode, a.CategoryCode,
                a.IsActive, a.PromoEnabled, a.PromoPriceMinor, a.PromoStartsOn, a.PromoEndsOn,
                a.PromoDailyFrom, a.PromoDailyTo, a.PromoWeekdays, Code: a.Code,
                Barcode: a.Barcode), ct, pushToCloud: false);
        }
        catch (ArgumentException ex)
        {
            // The message is rethrown as an ArgumentException, with the article name in front.
            // Callers catch that type. ApplyDueAsync relies on it to hold back a single batch
            // instead of stopping the whole run.
            throw new ArgumentException($"«{a.Name}»: {ex.Message} Asnjë çmim nuk u ndryshua; rregulloni artikullin dhe provoni përsëri.");
        }
    }

    /// <summary>Best-effort push: a local change never fails because the network is down.</summary>
    private async Task PushToCloudAsync(CancellationToken ct)
    {
        try { await _cloudCatalog.PushPendingAsync(ct); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Catalog cloud push after a bulk price change failed; the next sync retries.");
        }
    }

    private static HashSet<Guid> Ids(IReadOnlyList<Guid> articleIds)
    {
        // A null list counts as empty. Duplicate ids collapse, so the limit counts distinct
        // articles.
        var ids = articleIds?.ToHashSet() ?? new HashSet<Guid>();
        if (ids.Count == 0) throw new ArgumentException("Zgjidhni të paktën një artikull.");
        if (ids.Count > MaxPerChange) throw new ArgumentException($"Deri në {MaxPerChange} artikuj njëherësh.");
        return ids;
    }

    /// <summary>
    /// Markup of a price over the last supplier cost, in percent. When the cost was
    /// bought net of VAT, the VAT is taken out of the (gross) price first.
    /// <c>null</c> when nothing was bought, or the cost is 0 (gifted) or negative
    /// (a credit note) — a division by it means nothing.
    /// </summary>
    private static decimal? Markup(long priceMinor, LastCost? c, decimal vatPercent)
    {
        // A cost of zero or below would make the division meaningless.
        if (c is null || c.Cost <= 0) return null;
        // For example, a price of 1200 with 20% VAT and a net cost of 800 gives revenue 1000, so
        // the markup is (1000 / 800 − 1) × 100 = 25.0.
        var revenue = c.Net ? priceMinor / (1 + vatPercent / 100m) : priceMinor;
        // The result is rounded to one decimal place.
        return Math.Round((revenue / c.Cost - 1) * 100, 1);
    }

    private sealed record LastCost(long Cost, bool Net, Guid SupplierId, string? SupplierName, string Date);

    /// <summary>
    /// The most recent supplier cost per article *and the basis it was bought in* —
    /// gross or net of VAT.
    ///
    /// "Most recent" is ordered by <b>position in time</b> (document date, then when it
    /// was entered, then line order), not by document number: receipts, credit notes
    /// and provider documents carry independent numbering sequences, so sorting them by
    /// number could put an older document ahead of the latest delivery.
    /// </summary>
    private async Task<Dictionary<Guid, LastCost>> LastCostsAsync(CancellationToken ct)
    {
        var rows = await _db.Set<PurchaseInvoiceLine>().AsNoTracking()
            .Join(_db.Set<PurchaseInvoice>().AsNoTracking(), l => l.InvoiceId, d => d.Id, (l, d) => new { l, d })
            // A cancelled purchase was never received: its lines, cost basis included,
            // no longer stand. Price suggestions read posted invoices only.
            .Where(x => x.d.Status == "Posted" && x.l.StockItemId != null)
            // The line names a stock item; the article is the one that item keeps stock for.
            .Join(_db.StockItems.AsNoTracking().Where(s => s.ArticleId != null),
                x => x.l.StockItemId, s => s.Id, (x, s) => new
                {
                    ArticleId = s.ArticleId!.Value, x.l.UnitCostMinor, x.l.CostBasis, x.d.PartnerId,
                    Date = x.d.Date, x.d.CreatedAt, x.l.LineNo,
                })
            .ToListAsync(ct);
        var partners = await _db.Partners.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        return rows.GroupBy(r => r.ArticleId)
            .ToDictionary(g => g.Key, g =>
            {
                // Newest document date first, then the later entry, then the later line.
                // Comparing the ticks keeps entries with different offsets comparable.
                var a = g.OrderByDescending(r => r.Date, StringComparer.Ordinal)
                    .ThenByDescending(r => r.CreatedAt.UtcTicks)
                    .ThenByDescending(r => r.LineNo)
                    .First();
                return new LastCost(
                    a.UnitCostMinor, a.CostBasis != "Gross",
                    a.PartnerId, partners.GetValueOrDefault(a.PartnerId), a.Date);
            });
    }
}
