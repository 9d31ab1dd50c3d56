/*
 * Proposes and applies new sale prices from a posted purchase invoice. ProposeAsync follows each
 * costed invoice line through its stock item to a catalog article. It compares the line's unit
 * cost with the article's earlier cost from CostBeforeAsync, with both turned into VAT-inclusive
 * amounts. It returns the articles whose cost moved by at least MinChangePercent, each with an
 * optional rounded suggested price. ApplyAsync checks the chosen prices against the same invoice
 * and hands them to PriceChangeService as one batch, so all writing goes through that service.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Application.Catalog;
using TelvoBex.Domain.Entities;
using TelvoBex.Features.Purchases;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Market;

/// <summary>
/// Propozimi dhe zbatimi i çmimeve të shitjes nga një faturë blerjeje e postuar.
/// Kosto e re krahasohet me koston e mëparshme të artikullit.
/// </summary>
public sealed partial class PurchasePriceService
{
    /// <summary>
    /// Ndryshimi nën 2% injorohet.
    /// </summary>
    public static readonly decimal MinChangePercent = 2m;

    /// <summary>
    /// Every query on this context uses AsNoTracking, so this class never saves entities itself.
    /// </summary>
    private readonly TelradorDbContext _db;
    private readonly ICatalogService _catalog;
    private readonly PriceChangeService _prices;

    public PurchasePriceService(TelradorDbContext db, ICatalogService catalog, PriceChangeService prices)
    {
        _db = db;
        _catalog = catalog;
        _prices = prices;
    }

    /// <summary>
    /// Returns null only when the invoice does not exist. An invoice that exists but yields nothing
    /// still gets a DTO with an empty row list.
    /// </summary>
    public async Task<PurchasePricesDto?> ProposeAsync(Guid invoiceId, string? rounding, CancellationToken ct = default)
    {
        // A blank or null rounding falls back to "cent". Any other value is trimmed and must be in
        // PriceRules.Roundings, and the check runs before any database query.
        var roundingMode = string.IsNullOrWhiteSpace(rounding) ? "cent" : rounding.Trim();
        if (!PriceRules.Roundings.Contains(roundingMode))
        {
            throw new ArgumentException("Rrumbullakimi nuk njihet.");
        }

        PurchaseInvoice? invoice = await _db.Set<PurchaseInvoice>().AsNoTracking()
            .Include(i => i.Lines)
            .FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
        if (invoice is null)
        {
            return null;
        }

        string partner = await _db.Partners.AsNoTracking()
            .Where(p => p.Id == invoice.PartnerId)
            .Select(p => p.Name)
            .FirstOrDefaultAsync(ct) ?? string.Empty;

        // Vetëm fatura e postuar jep propozime.
        if (invoice.Status != "Posted")
        {
            return new PurchasePricesDto(invoice.Id, invoice.Number, partner, roundingMode, []);
        }

        // Rreshti i faturës → artikulli i stokut → artikulli i katalogut. Vetëm
        // rreshtat me kosto.
        List<Guid> itemIds = [.. invoice.Lines
            .Where(l => l.StockItemId.HasValue && l.UnitCostMinor > 0)
            .Select(l => l.StockItemId!.Value)
            .Distinct()];

        // Stock items with no article are left out of this map. The ContainsKey test further down
        // then silently skips their invoice lines.
        Dictionary<Guid, Guid> articleOf = await _db.StockItems.AsNoTracking()
            .Where(s => itemIds.Contains(s.Id) && s.ArticleId != null)
            .ToDictionaryAsync(s => s.Id, s => s.ArticleId!.Value, ct);

        // An article whose VAT letter is missing here gets rate 0 through GetValueOrDefault, so
        // its net cost is weighed as if it were gross.
        Dictionary<string, decimal> ratePercent = await _db.VatRates.AsNoTracking()
            .ToDictionaryAsync(v => v.Letter, v => v.RatePercent, ct);

        // Grupet e ndryshimit të çmimeve që nuk janë kthyer, nga krijimi i faturës
        // e tutje: artikujt e tyre e kanë çmimin tashmë të mbajtur.
        var batchTimes = await _db.Set<PriceChangeBatch>().AsNoTracking()
            .Where(b => b.UndoneAt == null)
            .Select(b => new { Id = b.Id, At = b.At })
            .ToListAsync(ct);
        // All batches that have not been undone are loaded, and the time filter runs in memory. A
        // batch created at the same moment as the invoice still counts.
        List<Guid> batches = [.. batchTimes.Where(b => b.At >= invoice.CreatedAt).Select(b => b.Id)];

        // An article with a line in any of these batches counts as already repriced, and no price
        // is suggested for it.
        HashSet<Guid> succeeded = (await _db.Set<PriceChangeLine>().AsNoTracking()
            .Where(l => batches.Contains(l.BatchId))
            .Select(l => l.ArticleId)
            .ToListAsync(ct)).ToHashSet();

        var rows = new List<PurchasePriceRowDto>();
        foreach (PurchaseInvoiceLine line in invoice.Lines
            .Where(l => l.StockItemId.HasValue
                && articleOf.ContainsKey(l.StockItemId!.Value)
                && l.UnitCostMinor > 0)
            .GroupBy(l => articleOf[l.StockItemId!.Value])
            .Select(g => g.OrderBy(l => l.LineNo).Last()))
        {
            Guid articleId = articleOf[line.StockItemId!.Value];
            ArticleDto? article = await _catalog.GetArticleAsync(articleId, ct);
            if (article is null || !article.IsActive)
            {
                continue;
            }

            (long Cost, bool Net)? before = await CostBeforeAsync(articleId, invoice, ct);
            // Without an earlier cost there is no baseline, so the article gets no row.
            if (before is null)
            {
                continue;
            }

            decimal rate = ratePercent.GetValueOrDefault(article.VatLetter);
            bool newNet = line.CostBasis != "Gross";
            // Both costs are compared gross to gross, so a change of basis alone is not a change.
            // A net cost of 1000 at 20% weighs 1200, the same as a gross cost of 1200, which gives
            // 0%.
            decimal oldWeight = Weight(before.Value.Cost, before.Value.Net, rate);
            decimal newW = Weight(line.UnitCostMinor, newNet, rate);

            // The change is rounded to one decimal before the threshold test. Going from 1200 to
            // 1224 gives exactly 2.0, which is not below 2 and so is kept.
            decimal changePct = Math.Round((newW - oldWeight) * 100m / oldWeight, 1, MidpointRounding.AwayFromZero);

            if (Math.Abs(changePct) < MinChangePercent)
            {
                continue;
            }

            // Çmim i sugjeruar vetëm kur kosto rritet, çmimi aktual është mbi zero
            // dhe çmimi nuk është ndryshuar që nga fatura.
            bool kept = succeeded.Contains(articleId);
            long? suggested = null;
            if (changePct > 0m && article.UnitPriceMinor > 0 && !kept)
            {
                // The current price is scaled by the cost ratio. With a price of 25000 and weights
                // 1200 and 1320, raw = 2.5 × 1.1 = 2.75. That value is then passed to
                // PriceRules.Round and multiplied by 100.
                decimal raw = article.UnitPriceMinor / 10_000m * newW / oldWeight;
                long rounded = PriceRules.Round(raw, roundingMode) * 100;
                // A suggestion that rounds to the current price or below it is dropped, so
                // suggestions only ever raise the price.
                if (rounded > article.UnitPriceMinor)
                {
                    suggested = rounded;
                }
            }

            // Margins are measured against the VAT-inclusive weight. A price of 25000 against a
            // weight of 20000 gives (5000 × 100 / 25000) = 20.0%, and a price of zero gives a null
            // margin. PromoBelowCost compares the promo price with the new weight.
            rows.Add(new PurchasePriceRowDto(
                ArticleId: articleId,
                ArticleName: article.Name,
                Code: article.Code,
                Kind: changePct > 0m ? "rise" : "fall",
                CostBeforeMinor: before.Value.Cost,
                CostNewMinor: line.UnitCostMinor,
                ChangePercent: changePct,
                CurrentPriceMinor: article.UnitPriceMinor,
                SuggestedPriceMinor: suggested,
                MarginAtBeforePercent: Margin(article.UnitPriceMinor, oldWeight),
                MarginAtNewPercent: Margin(article.UnitPriceMinor, newW),
                MarginNetAtSuggestedPercent: suggested is null ? null : Margin(suggested.Value, newW),
                PromoActive: article.PromoEnabled,
                PromoBelowCost: article.PromoEnabled && article.PromoPriceMinor is { } promo && promo < newW,
                KeptByPriceBook: kept));
        }

        // Së pari rritjet, pastaj sipas madhësisë së ndryshimit.
        return new PurchasePricesDto(
            invoice.Id, invoice.Number, partner, roundingMode,
            [.. rows.OrderByDescending(r => r.Kind == "rise").ThenByDescending(r => Math.Abs(r.ChangePercent))]);
    }

    // ─── Zbatimi ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Zbaton çmimet e zgjedhura si një grup ndryshimi çmimesh.
    /// </summary>
    public async Task<PriceChangeBatchDto?> ApplyAsync(
        Guid invoiceId, ApplyPurchasePricesRequest request, Guid? operatorId, CancellationToken ct = default)
    {
        // ApplyAsync loads the invoice the same way, but an invoice that is not posted throws
        // instead of returning an empty result.
        PurchaseInvoice? invoice = await _db.Set<PurchaseInvoice>().AsNoTracking()
            .Include(i => i.Lines)
            .FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
        if (invoice is null)
        {
            return null;
        }
        if (invoice.Status != "Posted")
        {
            throw new ArgumentException("Kjo faturë është anuluar.");
        }

        // Një rresht për artikull; i fundit fiton.
        List<PurchasePriceLine> lines = [.. (request.Lines ?? [])
            .GroupBy(l => l.ArticleId)
            .Select(g => g.Last())];
        // A null or empty Lines list ends up here and is rejected.
        if (lines.Count == 0)
        {
            throw new ArgumentException("Zgjidhni të paktën një çmim.");
        }

        // Unlike ProposeAsync, this includes lines with zero cost. An article can therefore be
        // applied here even if it was never proposed.
        List<Guid> itemIds = [.. invoice.Lines
            .Where(l => l.StockItemId.HasValue)
            .Select(l => l.StockItemId!.Value)];

        List<Guid> articles = await _db.StockItems.AsNoTracking()
            .Where(s => itemIds.Contains(s.Id) && s.ArticleId != null)
            .Select(s => s.ArticleId!.Value)
            .ToListAsync(ct);

        // All lines are checked before anything is applied, so one bad line rejects the whole
        // request.
        foreach (PurchasePriceLine l in lines)
        {
            if (!articles.Contains(l.ArticleId))
            {
                throw new ArgumentException("Një artikull nuk është në këtë faturë.");
            }
            // The price must be a positive multiple of 100. For example, 27500 passes and 27550 is
            // rejected.
            if (l.PriceMinor <= 0 || l.PriceMinor % 100 != 0)
            {
                throw new ArgumentException("Çmimi duhet të jetë mbi zero, në cent të plotë.");
            }
        }

        // The note names the invoice number and partner. A missing partner leaves empty
        // parentheses.
        string note = $"Nga fatura {invoice.Number} ({await _db.Partners.AsNoTracking()
            .Where(p => p.Id == invoice.PartnerId).Select(p => p.Name).FirstOrDefaultAsync(ct) ?? ""})";

        // The DTO that PriceChangeService returns for the new batch is passed straight back to the
        // caller.
        return await _prices.ApplyPricesAsync(
            lines.Select(l => (l.ArticleId, l.PriceMinor)).ToList(), note, operatorId, ct);
    }

    /// <summary>
    /// Kosto me TVSH: kostos neto i shtohet TVSH-ja, kosto bruto mbetet si është.
    /// </summary>
    private static decimal Weight(long cost, bool net, decimal vatPercent) =>
        net ? cost * (1m + vatPercent / 100m) : cost;

    /// <summary>
    /// Marzhi me 1 decimale; pa çmim nuk ka marzh.
    /// </summary>
    private static decimal? Margin(long priceMinor, decimal costWeight) =>
        priceMinor > 0
            ? Math.Round((priceMinor - costWeight) * 100m / priceMinor, 1, MidpointRounding.AwayFromZero)
            : null;
}
