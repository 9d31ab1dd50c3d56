/*
 * Finds active articles whose shelf label shows an outdated price by comparing today's selling
 * price and promo compare price with the last record in ShelfLabelPrint. It prints labels as raw
 * ZPL/TSPL bytes to a label printer, builds an A4 PDF sheet, or only marks the articles as
 * printed. All three paths go through LabelsAsync, which validates the ids and loads the articles.
 * They then call RememberAsync, which upserts one print record per article; that record is what
 * turns a row back to "ok". User-facing errors are raised as ArgumentException.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Features.Printing;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Market;

/// <summary>
/// Etiketat e raftit: cilët artikuj kanë çmim që s'është printuar ende, dhe printimi i tyre — ZPL ose TSPL
/// drejt printerit të etiketave, ose PDF në fletë A4.
/// </summary>
/// <remarks>
/// «I ndryshuar» vë në krahasim çmimin që shitet sot me atë të printimit të fundit — jo me një shtylë
/// «e dikurshme» të ruajtur.
/// </remarks>
public sealed class ShelfLabelService(
    TelradorDbContext db, TelvoBex.Application.Catalog.ICatalogService catalog,
    IPrintTransport transport, ITelradorClock clock)
{
    /// <summary>
    /// Caps the number of distinct article ids per call; the check is in LabelsAsync.
    /// </summary>
    public const int MaxPerPrint = 500;

    /// <summary>
    /// show takes "never" or "all"; any other value, including null, lists only "changed" rows.
    /// </summary>
    public async Task<IReadOnlyList<ShelfLabelRowDto>> RowsAsync(string show, CancellationToken ct = default)
    {
        var articles = await catalog.ListArticlesAsync(activeOnly: true, ct: ct);
        // Holds one print record per article, because RememberAsync updates an existing row
        // instead of adding a second one.
        var printed = await db.Set<ShelfLabelPrint>().AsNoTracking().ToDictionaryAsync(p => p.ArticleId, ct);
        return articles
            .Select(a =>
            {
                // A row is "ok" only when both prices match the last print; printed 199 over 249
                // with the promo now ended gives shown 249 and previous null, so the row is
                // "changed".
                var (shown, previous) = Shown(a);
                printed.TryGetValue(a.Id, out var last);
                // Pa çmim të printuar kurrë → E re. Tjetër me çmim → I ndryshuar. Të njëjtin → OK.
                var status = last is null ? "never"
                    : last.PriceMinor == shown && last.WasPriceMinor == previous ? "ok"
                    : "changed";
                return new ShelfLabelRowDto(a.Id, a.Name, a.Code, a.Sku, a.UnitCode, a.CategoryCode,
                    shown, previous, status, last?.PriceMinor, last?.WasPriceMinor, last?.PrintedAt);
            })
            .Where(r => show switch
            {
                "never" => r.Status == "never",
                "all" => true,
                _ => r.Status == "changed",
            })
            .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public async Task<int> PrintAsync(
        IReadOnlyList<Guid> articleIds, Guid destinationId, int copies, Guid? operatorId,
        CancellationToken ct = default)
    {
        // Checks run in order: the printer exists, it is a label printer with a label language,
        // and it is active.
        var destination = await db.Set<PrintDestination>().AsNoTracking()
            .FirstOrDefaultAsync(d => d.Id == destinationId, ct)
            ?? throw new ArgumentException("Printeri nuk u gjet.");
        if (destination.Kind != "label" || destination.LabelLanguage is null)
            throw new ArgumentException("Zgjidhni një printer etiketash (ZPL ose TSPL), ose printoni në fletë A4.");
        if (!destination.IsActive)
            throw new ArgumentException($"Printeri «{destination.Name}» nuk është në përdorim.");

        var (labels, articles) = await LabelsAsync(articleIds, ct);
        // Uses 58×40 mm at 203 dpi when the destination leaves these values unset.
        var bytes = ShelfLabelRendering.ForLabelPrinter(
            labels,
            destination.LabelLanguage,
            destination.LabelWidthMm ?? 58,
            destination.LabelHeightMm ?? 40,
            destination.Dpi ?? 203,
            copies);
        // Transport failures become ArgumentException; because the send throws first,
        // RememberAsync is skipped and the articles stay "changed".
        try
        {
            await transport.SendRawAsync(destination, bytes, ct);
        }
        catch (InvalidOperationException ex) { throw new ArgumentException(ex.Message); }

        await RememberAsync(articles, operatorId, ct);
        return labels.Count;
    }

    /// <summary>PDF me të tëra etiketat e zgjedhura — për letrën normale, kur s'ka printer etiketash.</summary>
    public async Task<byte[]> PdfAsync(
        IReadOnlyList<Guid> articleIds, string sheet, int skip, Guid? operatorId,
        CancellationToken ct = default)
    {
        // An unknown sheet name returns null and is rejected here.
        var layout = ShelfLabelRendering.Sheet(sheet)
            ?? throw new ArgumentException("Zgjidhni fletën e etiketave.");
        var (labels, articles) = await LabelsAsync(articleIds, ct);
        var pdf = ShelfLabelRendering.Pdf(labels, layout, skip);

        // The articles are recorded as printed as soon as the PDF is built, whether or not the
        // sheet is actually printed.
        await RememberAsync(articles, operatorId, ct);
        return pdf;
    }

    /// <summary>
    /// Shënon si të printuara pa printuar — kur etiketat dolën ndryshe (letër zyre, prodhim i jashtëm).
    /// Kështu artikujt e listës nuk mbeten «Të ndryshuar» përherë.
    /// </summary>
    public async Task<int> MarkAsync(IReadOnlyList<Guid> articleIds, Guid? operatorId, CancellationToken ct = default)
    {
        // Builds the labels only for the same validation and then discards them; the count covers
        // only the ids that were found.
        var (_, articles) = await LabelsAsync(articleIds, ct);
        await RememberAsync(articles, operatorId, ct);
        return articles.Count;
    }

    private async Task<(IReadOnlyList<ShelfLabel>, IReadOnlyList<TelvoBex.Application.Catalog.ArticleDto>)> LabelsAsync(
        IReadOnlyList<Guid> articleIds, CancellationToken ct)
    {
        // A null list counts as empty, and duplicates are removed before the MaxPerPrint check.
        var wanted = (articleIds ?? []).Distinct().ToList();
        if (wanted.Count == 0) throw new ArgumentException("Zgjidhni të paktën një artikull.");
        if (wanted.Count > MaxPerPrint) throw new ArgumentException($"Deri në {MaxPerPrint} etiketa njëherësh.");

        // Includes inactive articles, so a label can still be printed or marked for an article
        // that RowsAsync no longer lists.
        var all = (await catalog.ListArticlesAsync(activeOnly: false, ct: ct)).ToDictionary(a => a.Id);
        // Ids not in the catalog are dropped without error; the result keeps the order of the
        // requested ids.
        var articles = wanted.Select(id => all.GetValueOrDefault(id)).OfType<TelvoBex.Application.Catalog.ArticleDto>().ToList();
        if (articles.Count == 0) throw new ArgumentException("Artikujt nuk u gjetën.");

        // The date on the label comes from local time, while RememberAsync stores PrintedAt in
        // UTC.
        var date = clock.LocalNow.ToString("dd.MM.yyyy");
        var info = await db.Set<MarketArticleInfo>().AsNoTracking()
            .Where(x => wanted.Contains(x.ArticleId))
            .ToDictionaryAsync(x => x.ArticleId, ct);
        var labels = articles.Select(a => Label(a, date, info.GetValueOrDefault(a.Id))).ToList();
        return (labels, articles);
    }

    /// <summary>Njësitë e kilogramit — etiketa e tyre tregon çmimin për kg, pa barkod.</summary>
    private static readonly HashSet<string> KilogramUnits = new(StringComparer.OrdinalIgnoreCase) { "KGN", "KGB" };

    /// <summary>
    /// Prices are stored in minor units divided by 10000, so 12500 prints as 1.25. Kilogram units
    /// get the "/kg" suffix and no barcode or net-unit price. Otherwise the main barcode is used if
    /// Choose accepts it, else the first accepted one from Barcodes.
    /// </summary>
    public static ShelfLabel Label(TelvoBex.Application.Catalog.ArticleDto a, string date, MarketArticleInfo? info = null)
    {
        var (shown, previous) = Shown(a);
        var perKilogram = KilogramUnits.Contains(a.UnitCode);

        var barcode = perKilogram ? null
            : BarcodeSymbols.Choose(a.Barcode) ?? a.Barcodes?.Select(BarcodeSymbols.Choose).FirstOrDefault(b => b is not null);

        return new ShelfLabel(
            a.Name,
            shown / 10000m,
            previous is null ? null : previous.Value / 10000m,
            perKilogram ? "/kg" : "",
            a.Code,
            barcode,
            date,
            perKilogram ? null : NetUnits.UnitPrice(shown / 10000m, info?.NetQuantityMilli, info?.NetUnit));
    }

    /// <summary>Çmimi që shitet sot dhe ai me të cilin krahasohet — vetëm kur promocioni zëvendëson vërtet.</summary>
    private static (long Shown, long? Previous) Shown(TelvoBex.Application.Catalog.ArticleDto a)
        => a.PromoActive && a.PromoPriceMinor is { } promo && promo != a.UnitPriceMinor
            ? (promo, a.UnitPriceMinor)
            : (a.UnitPriceMinor, null);

    /// <summary>
    /// Stores the same shown and previous prices that RowsAsync compares, then saves all rows in
    /// one SaveChanges call.
    /// </summary>
    private async Task RememberAsync(IReadOnlyList<TelvoBex.Application.Catalog.ArticleDto> articles,
        Guid? operatorId, CancellationToken ct)
    {
        var ids = articles.Select(a => a.Id).ToList();
        var existing = await db.Set<ShelfLabelPrint>().Where(p => ids.Contains(p.ArticleId))
            .ToDictionaryAsync(p => p.ArticleId, ct);
        foreach (var a in articles)
        {
            var (shown, previous) = Shown(a);
            // Articles with no earlier record get a new tracked row; existing rows are loaded with
            // tracking so their changes are saved.
            if (!existing.TryGetValue(a.Id, out var row))
            {
                row = new ShelfLabelPrint { ArticleId = a.Id };
                db.Add(row);
            }
            row.PriceMinor = shown;
            row.WasPriceMinor = previous;
            row.PrintedAt = clock.UtcNow;
            row.OperatorId = operatorId;
        }
        await db.SaveChangesAsync(ct);
    }
}
