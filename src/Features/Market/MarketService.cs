using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Application.Catalog;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Market;

/// <summary>
/// Barkodet e peshores ne Market: formatet e konfiguruara dhe leximi i etiketave
/// (peshe, cmim ose numer) per te gjetur artikullin sipas PLU-se.
/// </summary>
public sealed class MarketService(
    TelradorDbContext db,
    ICatalogService catalog,
    ITelradorClock clock)
{
    public const string FormatsChangedAction = "Market.ScaleFormatsChanged";

    private static readonly HashSet<string> KilogramUnits = new(StringComparer.OrdinalIgnoreCase)
    {
        "KGN", "KGB"
    };

    /// <summary>Njesia gram: vlera e etiketes merret si eshte.</summary>
    private const string GramUnit = "GRM";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Formatet e ruajtura te barkodit te peshores. Pa konfigurim kthehen formatet e paracaktuara.
    /// </summary>
    public async Task<ScaleFormatsDto> FormatsAsync(CancellationToken ct = default)
    {
        // Only the row with the lowest Id is ever read or written.
        var row = await db.Set<MarketSettings>().AsNoTracking().OrderBy(r => r.Id).FirstOrDefaultAsync(ct);
        if (row?.ScaleFormatsJson is null)
        {
            // Pa konfigurim: kthehen formatet e paracaktuara.
            return new ScaleFormatsDto(ScaleBarcodes.Defaults, false);
        }

        // A stored empty list stays empty and is reported as configured. It does not fall back to
        // the defaults.
        return new ScaleFormatsDto(
            JsonSerializer.Deserialize<List<ScaleBarcodeFormat>>(row.ScaleFormatsJson, Json) ?? [],
            true);
    }

    /// <summary>Ruan formatet e normalizuara dhe regjistron ndryshimin ne auditim.</summary>
    public async Task<ScaleFormatsDto> SetFormatsAsync(
        IReadOnlyList<ScaleBarcodeFormat> formats,
        Guid? operatorId,
        CancellationToken ct = default)
    {
        IReadOnlyList<ScaleBarcodeFormat> normalized = ScaleBarcodes.Normalize(formats);
        MarketSettings? row = await db.Set<MarketSettings>().OrderBy(r => r.Id).FirstOrDefaultAsync(ct);
        if (row is null)
        {
            // A new row has no JSON yet, so the comparison below always differs and the first save
            // is always audited.
            row = new MarketSettings();
            db.Add(row);
        }

        string json = JsonSerializer.Serialize(normalized, Json);
        // The new JSON is compared with the stored JSON, so saving identical formats writes no
        // audit entry and leaves UpdatedAt unchanged.
        if (row.ScaleFormatsJson != json)
        {
            row.ScaleFormatsJson = json;
            row.UpdatedAt = clock.UtcNow;
            db.AuditLogs.Add(new AuditLog
            {
                Action = FormatsChangedAction,
                EntityType = "Market",
                OperatorId = operatorId,
                At = clock.UtcNow,
                Details = string.Join(", ", normalized.Select(f => f.Pattern))
            });
        }

        await db.SaveChangesAsync(ct);
        // The result is read back from storage, so the caller sees exactly what was saved.
        return await FormatsAsync(ct);
    }

    /// <summary>
    /// Lexon barkodin e peshores dhe gjen artikullin sipas PLU-se. null = asnje format nuk e njeh kodin.
    /// Kur formati njihet por artikulli nuk shitet (pa PLU, jo aktiv, pa cmim ...) hidhet
    /// <see cref="ScaleLabelException"/>.
    ///
    /// <paramref name="formats"/> null = formatet e ruajtura te konfigurimit.
    /// </summary>
    public async Task<ScaleLabelDto?> ReadAsync(string code, IReadOnlyList<ScaleBarcodeFormat>? formats, CancellationToken ct = default)
    {
        // Formats passed in are normalized here. Stored formats were normalized when they were
        // saved. The built-in defaults are used as they are.
        IReadOnlyList<ScaleBarcodeFormat> lista = formats is null
            ? (await FormatsAsync(ct)).Formats
            : ScaleBarcodes.Normalize(formats);
        ScaleLabel? label = ScaleBarcodes.Read(code, lista);
        if (label is null)
        {
            return null;
        }

        // PLU-ja e etiketes = kodi i artikullit
        Article? article = await db.Articles.AsNoTracking().FirstOrDefaultAsync(a => a.Code == label.ItemCode, ct);
        if (article is null)
        {
            // Provojme edhe me PLU-ne te mbushur me zero sipas gjatesise se fushes ne format
            article = await db.Articles.AsNoTracking().FirstOrDefaultAsync(
                a => a.Code == label.ItemCode.PadLeft(ItemLength(label.Pattern), '0'), ct);
        }

        if (article is null)
        {
            throw new ScaleLabelException("scale_unknown_plu",
                $"Asnjë artikull me kodin {label.ItemCode} (PLU e peshores). Vendoseni këtë kod te Kodi i artikullit.");
        }

        if (!article.IsActive)
        {
            throw new ScaleLabelException("scale_inactive",
                $"«{article.Name}» nuk është aktiv dhe nuk shitet.");
        }

        ArticleDto dto = await catalog.GetArticleAsync(article.Id, ct);
        return label.Kind switch
        {
            ScaleValueKind.Weight => Weighed(dto, label),
            ScaleValueKind.Price => Priced(dto, label),
            // Etiketa me numer: sasia eshte vlera e etiketes
            _ => new ScaleLabelDto(dto, "count", label.Value, null, null, label.Value, label.ItemCode, label.Pattern)
        };
    }

    /// <summary>
    /// Weight labels for KGN/KGB articles are divided by 1000, so a label value of 1250 gives a
    /// quantity of 1.25. GRM articles take the label value unchanged. Any other unit is rejected,
    /// so a weight label never sells a piece-counted article.
    /// </summary>
    private static ScaleLabelDto Weighed(ArticleDto article, ScaleLabel label)
    {
        decimal kg;
        if (KilogramUnits.Contains(article.UnitCode))
        {
            kg = label.Value / 1000m;
        }
        else if (string.Equals(article.UnitCode, GramUnit, StringComparison.OrdinalIgnoreCase))
        {
            kg = label.Value;
        }
        else
        {
            throw new ScaleLabelException("scale_not_weighed",
                $"«{article.Name}» nuk shitet me peshë (njësia {article.UnitCode}). Vendosni njësinë kilogram te artikulli ose përdorni etiketë me çmim.");
        }

        return new ScaleLabelDto(article, "weight", kg, label.Value, null, null, label.ItemCode, label.Pattern);
    }

    private static ScaleLabelDto Priced(ArticleDto article, ScaleLabel label)
    {
        // A promo price replaces the unit price only while the promo is active. An active promo
        // with a null promo price falls back to the unit price.
        long priceMinor = article.PromoActive && article.PromoPriceMinor is { } promo
            ? promo
            : article.UnitPriceMinor;
        if (priceMinor <= 0)
        {
            throw new ScaleLabelException("scale_no_price",
                $"«{article.Name}» nuk ka çmim, prandaj etiketa me çmim nuk shitet.");
        }

        // Etiketa me çmim jep shumën: sasia = shuma / çmimi për njësi, në katër shifra dhjetore.
        decimal kg = decimal.Round((decimal)label.Value * 100m / priceMinor, 4, MidpointRounding.AwayFromZero);
        // A very small label amount against a high price can round to 0.0000, so this check is
        // needed even after the price check.
        if (kg <= 0)
        {
            throw new ScaleLabelException("scale_zero", "Etiketa e peshores ka çmim zero.");
        }

        return new ScaleLabelDto(article, "price", kg, null, label.Value, null, label.ItemCode, label.Pattern);
    }

    /// <summary>Sa shifra ka pjesa e PLU-se te formati.</summary>
    private static int ItemLength(string pattern) => pattern.Count(c => c == 'I');
}

/// <summary>
/// Nje ndryshim cmimesh me shume artikuj, i anulueshem, ose i planifikuar per nje dite.
/// </summary>
public sealed class PriceChangeBatch
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset At { get; set; }
    public Guid? OperatorId { get; set; }
    public string Rule { get; set; } = "";
    public int Count { get; set; }
    public DateTimeOffset? UndoneAt { get; set; }
    public Guid? UndoneBy { get; set; }
    public string? PlannedFor { get; set; }
    public DateTimeOffset? AppliedAt { get; set; }
    public DateTimeOffset? CancelledAt { get; set; }
    public Guid? CancelledBy { get; set; }

    /// <summary>I planifikuar, ende as i zbatuar as i anuluar.</summary>
    public bool Waiting => PlannedFor != null && AppliedAt is null && CancelledAt is null;
}
