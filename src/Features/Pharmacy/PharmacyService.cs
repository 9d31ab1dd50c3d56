/*
 * Decides which articles need a prescription or are controlled, saves the prescription lines of a
 * just-issued coupon, suggests substitutes sharing an active substance, and lists saved
 * prescriptions as register rows. The flags are merged in FlagsAsync from three sources: pharmacy
 * rows, the JSON field values and stock links. Both the article listing and the prescription save
 * go through it. Substitution reads substance and dose from the same JSON values and compares them
 * after normalisation. Quantities are kept as integer thousandths, and every timestamp comes from
 * the injected clock.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Features.Catalog.Fields;
using TelvoBex.Features.Pharmacy;
using TelvoBex.Features.Stock;
using TelvoBex.Hosting;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Pharmacy;

/// <summary>
/// Farmaci. Tri gjëra:
///
///  • RECETA. Artikulli shënohet "me recetë" ose "i kontrolluar", ose me
///    fushën plotësuese <c>me_recete</c>; përbërësit e lidhur me stokun e
///    trashëgojnë shënimin. Receta e kuponit ruhet vetëm nga operatori që e
///    lëshoi, brenda 15 minutave.
///
///  • SUBSTITUIMI. Gjeneriku = substancë aktive + dozë.
///
///  • RREGJISTRI i recetave të ruajtura, sipas datës lokale.
/// </summary>
public sealed class PharmacyService
{
    /// <summary>
    /// Keys looked up inside each article's ValuesJson object; the JSON text prefilters in
    /// FlagsAsync and SubstitutesAsync also search for these same strings.
    /// </summary>
    public const string PrescriptionField = "me_recete";
    public const string SubstanceField = "substanca_aktive";
    public const string DoseField = "doza";

    /// <summary>Dritarja për ruajtjen e recetës pas lëshimit të kuponit.</summary>
    public static readonly TimeSpan SaveWindow = TimeSpan.FromMinutes(15);

    private readonly TelradorDbContext db;
    private readonly ITelradorClock clock;
    /// <summary>
    /// Optional; when it is null, SubstitutesAsync treats the agent as not IsTelrador and reads
    /// stock links and balances.
    /// </summary>
    private readonly AgentProfile? profile;

    public PharmacyService(TelradorDbContext db, ITelradorClock clock, AgentProfile? profile = null)
    {
        this.db = db;
        this.clock = clock;
        this.profile = profile;
    }

    // ── Moduli "me recetë" ─────────────────────────────────────────────

    /// <summary>Artikujt që kërkojnë recetë ose janë të kontrolluar.</summary>
    public async Task<IReadOnlyList<PharmacyArticleDto>> ArticlesAsync(CancellationToken ct = default) =>
        [.. (await FlagsAsync(null, ct)).Values];

    /// <summary>Shënimet e recetës për artikujt e dhënë, ose për të gjithë
    /// kur lista mungon.</summary>
    private async Task<Dictionary<Guid, PharmacyArticleDto>> FlagsAsync(
        IReadOnlyCollection<Guid>? ids, CancellationToken ct)
    {
        // Flitë: vetëm ata me recetë ose të kontrolluar.
        var flitë = (await db.Set<PharmacyArticle>().AsNoTracking().ToListAsync(ct))
            .Where(x => x.RequiresPrescription || x.Controlled)
            .ToDictionary(x => x.ArticleId, x => new PharmacyArticleDto(x.ArticleId, true, x.Controlled));

        // Fushat plotësuese: kë shënon "me_recete".
        foreach (var v in await db.Set<ArticleFieldValues>().AsNoTracking()
                                  .Where(v => v.ValuesJson.Contains(PrescriptionField)).ToListAsync(ct))
        {
            // The substring prefilter also matches the key inside other text, so the parsed value
            // must be the JSON literal true; a string "true" or a 1 does not flag the article.
            if (!BoolField(v.ValuesJson, PrescriptionField)) continue;
            // A field flag sets prescription on an existing entry but keeps its Controlled value;
            // a new entry from the field alone is never controlled.
            flitë[v.ArticleId] = flitë.TryGetValue(v.ArticleId, out var x)
                ? x with { RequiresPrescription = true }
                : new PharmacyArticleDto(v.ArticleId, true, false);
        }

        // Lidhjet e stokut: përbërësit trashëgojnë recetën dhe kontrollin.
        var lidhje = await StockLinkService.MapAsync(db, ct);
        // Each link whose stock parent is already flagged passes the flag to the linked article,
        // OR-ing Controlled. For example, a controlled parent makes an unflagged part both
        // prescription-only and controlled.
        foreach (var l in lidhje.Values)
            if (flitë.TryGetValue(l.StockArticleId, out var parent))
                flitë[l.ArticleId] = flitë.TryGetValue(l.ArticleId, out var x)
                    ? x with { RequiresPrescription = true, Controlled = x.Controlled || parent.Controlled }
                    : new PharmacyArticleDto(l.ArticleId, true, parent.Controlled);

        // The filter runs after the full map is built, so inheritance from parents outside ids
        // still reaches the requested parts.
        return ids is null ? flitë : flitë.Where(x => ids.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value);
    }

    /// <summary>
    /// Invalid JSON, a non-object root or a literal null all yield an empty map, so callers see no
    /// fields instead of an exception.
    /// </summary>
    private static Dictionary<string, JsonElement> Fields(string json)
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json) ?? []; }
        catch (JsonException) { return []; }
    }

    private static bool BoolField(string json, string key) =>
        Fields(json).TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Returns the trimmed text only for a non-blank JSON string; numbers, booleans and
    /// whitespace-only strings count as absent.
    /// </summary>
    private static string? TextField(Dictionary<string, JsonElement> fields, string key) =>
        fields.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String
                                           && !string.IsNullOrWhiteSpace(v.GetString())
            ? v.GetString()!.Trim()
            : null;

    /// <summary>Pa diakritikë, pa hapësira, me shkronja të vogla.</summary>
    public static string Normalize(string s)
    {
        // FormD splits accented letters into base letter plus combining mark, so dropping
        // NonSpacingMark strips the accents. For example, "Ibuprofén 400 mg" becomes
        // "ibuprofen400mg".
        var decomposed = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark && !char.IsWhiteSpace(ch))
                sb.Append(char.ToLowerInvariant(ch));
        return sb.ToString();
    }

    /// <summary>Shënon/heq recetën dhe kontrollin. I kontrolluari kërkon edhe recetë.</summary>
    public async Task<PharmacyArticleDto?> SetArticleAsync(Guid articleId, SetPharmacyArticleRequest r,
                                                           Guid? operatorId, CancellationToken ct = default)
    {
        // Returns null for an unknown article before any pharmacy row is created or saved.
        var article = await db.Articles.AsNoTracking().FirstOrDefaultAsync(a => a.Id == articleId, ct);
        if (article is null) return null;

        var row = await db.Set<PharmacyArticle>().FirstOrDefaultAsync(x => x.ArticleId == articleId, ct);
        // The new row is attached to the context here and inserted by the single SaveChangesAsync
        // below, together with any audit entry.
        if (row is null) { row = new PharmacyArticle { ArticleId = articleId }; db.Set<PharmacyArticle>().Add(row); }

        // Ndryshimi shkruhet në auditim.
        var controlled = r.Controlled;
        // Controlled forces prescription on. For example, Controlled=true with
        // RequiresPrescription=false stores and returns rx=true.
        var rx = r.RequiresPrescription || controlled;
        // An audit entry is written only when a stored value changes; a new row is compared
        // against its freshly constructed values.
        if (row.RequiresPrescription != rx || row.Controlled != controlled)
            db.AuditLogs.Add(new AuditLog
            {
                Action = "Pharmacy.Article",
                EntityType = "Article",
                EntityId = articleId.ToString(),
                Details = $"emri={article.Name.Replace(';', ',')};receta={rx};kontrolluar={controlled}",
                OperatorId = operatorId,
                At = clock.UtcNow,
            });

        row.RequiresPrescription = rx;
        row.Controlled = controlled;
        row.UpdatedAt = clock.UtcNow;
        // One save commits the row and the audit entry together.
        await db.SaveChangesAsync(ct);
        return new PharmacyArticleDto(articleId, rx, controlled);
    }

    /// <summary>Ruan recetën e një kuponi që sa u lëshua — ose e refuzon:
    /// vetëm kuponi i operatorit, brenda 15 minutave.</summary>
    public async Task<Guid?> SavePrescriptionAsync(SavePrescriptionRequest r, Guid operatorId,
                                                   CancellationToken ct = default)
    {
        // A missing coupon is reported as ArgumentException, the same type as the ownership and
        // window checks.
        var coupon = await db.Coupons.AsNoTracking().Include(c => c.Lines)
            .FirstOrDefaultAsync(c => c.Id == r.CouponId, ct)
            ?? throw new ArgumentException("Kuponi nuk u gjet.");
        // Both conditions reject with the same message. The window is inclusive: 15 minutes after
        // issue passes, while 16 minutes fails.
        if (coupon.OperatorId != operatorId || clock.UtcNow - coupon.IssuedAt > SaveWindow)
            throw new ArgumentException("Receta ruhet vetëm për kuponin që sapo lëshuat.");
        // Only one prescription per coupon is allowed; a repeat save throws
        // InvalidOperationException instead of adding a second record.
        if (await db.Set<Prescription>().AnyAsync(p => p.CouponId == coupon.Id, ct))
            throw new InvalidOperationException("Receta e këtij kuponi është ruajtur tashmë.");

        var articleIds = coupon.Lines.Where(l => l.ArticleId != null)
                                     .Select(l => l.ArticleId!.Value).Distinct().ToList();
        // Only prescription entries are kept, so lines whose article appears in the map without
        // needing a prescription are dropped.
        var flags = (await FlagsAsync(articleIds, ct))
            .Where(x => x.Value.RequiresPrescription)
            .ToDictionary(x => x.Key, x => x.Value);

        var lines = coupon.Lines.Where(l => l.ArticleId is { } id && flags.ContainsKey(id)).ToList();
        // Null tells the caller nothing was saved; this is not an error.
        if (lines.Count == 0) return null;                       // s'kishte barna me recetë

        // Clip trims the values and turns blank ones into null, so a whitespace-only doctor counts
        // as missing for the controlled check.
        var number = Clip(r.Number, 60);
        var doctor = Clip(r.Doctor, 120);
        // A single controlled line makes number and doctor mandatory for the whole prescription.
        var hasControlled = lines.Any(l => flags[l.ArticleId!.Value].Controlled);
        if (hasControlled && (number is null || doctor is null))
            throw new ArgumentException("Për barnat e kontrolluara shkruani numrin e recetës dhe mjekun.");

        // Coupon number and issue time are copied onto the record, and RegisterAsync filters and
        // sorts by this IssuedAt.
        var prescription = new Prescription
        {
            CouponId = coupon.Id,
            CouponNumber = coupon.CouponNumber,
            IssuedAt = coupon.IssuedAt,
            Number = number,
            Doctor = doctor,
            OperatorId = operatorId,
            HasControlled = hasControlled,
            CreatedAt = clock.UtcNow,
            Lines = [.. lines.Select(l => new PrescriptionLine
            {
                ArticleId = l.ArticleId,
                Name = l.Name,
                QuantityMilli = (long)Math.Round((decimal)l.Quantity * 1000),
                UnitCode = l.UnitCode,
                Controlled = flags[l.ArticleId!.Value].Controlled,
            })],
        };
        db.Set<Prescription>().Add(prescription);
        await db.SaveChangesAsync(ct);
        return prescription.Id;
    }

    /// <summary>
    /// Trims, then cuts to max characters. For example, "  ab cd  " with max 4 becomes "ab c".
    /// </summary>
    private static string? Clip(string? s, int max) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim().Length <= max ? s.Trim() : s.Trim()[..max];

    // ── Substituimi ────────────────────────────────────────────────────

    /// <summary>Barnat me të njëjtën substancë aktive si artikulli. Dalin të
    /// parat ato me të njëjtën dozë, pastaj ato që kanë stok, pastaj më të
    /// lirat.</summary>
    public async Task<SubstitutesDto?> SubstitutesAsync(Guid articleId, CancellationToken ct = default)
    {
        // An unknown article yields null; a known article without a substance yields an empty
        // result with no substance.
        if (!await db.Articles.AnyAsync(a => a.Id == articleId, ct)) return null;

        // The text prefilter loads only rows mentioning the substance key, and every later lookup
        // searches this list.
        var values = await db.Set<ArticleFieldValues>().AsNoTracking()
                             .Where(v => v.ValuesJson.Contains(SubstanceField)).ToListAsync(ct);

        // Lidhjet dhe stoku lexohen vetëm kur agjenti nuk është në profilin TELRADOR.
        var withStock = profile is not { IsTelrador: true };

        // When the agent runs in the TELRADOR profile, links and stock are never read. Parts, parent
        // and stock all stay empty, and substitutes come without stock levels.
        var parts = withStock
            ? await db.Set<ArticleStockLink>().AsNoTracking().Where(x => x.StockArticleId == articleId)
                     .Select(x => x.ArticleId).ToListAsync(ct)
            : [];
        // Parts of the requested article are excluded from the matches, as is its stock parent,
        // because they represent the same product.
        var own = parts.ToHashSet();
        var parentId = withStock
            ? (await db.Set<ArticleStockLink>().AsNoTracking().FirstOrDefaultAsync(x => x.ArticleId == articleId, ct))?.StockArticleId
            : null;

        // Artikulli i kërkuar në vetvete, pa substancë: substanca shkruhet te prindi.
        var ownRow = values.FirstOrDefault(v => v.ArticleId == articleId);
        var fields = ownRow is null ? [] : Fields(ownRow.ValuesJson);
        // A part that has no substance of its own falls back to its parent's fields, which
        // supplies both substance and dose.
        if (TextField(fields, SubstanceField) is null && parentId is not null)
        {
            var parentArticleId = parentId.Value;
            var parentRow = values.FirstOrDefault(v => v.ArticleId == parentArticleId);
            if (parentRow is not null) fields = Fields(parentRow.ValuesJson);
        }
        var substance = TextField(fields, SubstanceField);
        var dose = TextField(fields, DoseField);
        if (substance is null) return new SubstitutesDto(null, dose, []);

        // Matching ignores accents, spaces and case, so "Para cetamol" equals "paracetamol".
        var key = Normalize(substance);
        var doseKey = dose is null ? null : Normalize(dose);
        // Maps each matching article to its own dose text, which may be null, for the dose
        // comparison below.
        var matches = values
            .Where(v => v.ArticleId != articleId && v.ArticleId != parentId && !own.Contains(v.ArticleId))
            .Select(v => (v.ArticleId, Fields(v.ValuesJson)))
            .Where(x => TextField(x.Item2, SubstanceField) is { } s && Normalize(s) == key)
            .ToDictionary(x => x.ArticleId, x => TextField(x.Item2, DoseField));
        var ids = matches.Keys.ToList();

        // Inactive articles and articles with VatLetterPending are left out even when their
        // substance matches.
        var rows = await db.Articles.AsNoTracking()
                           .Where(a => ids.Contains(a.Id) && a.IsActive && !a.VatLetterPending)
                           .ToListAsync(ct);
        var items = withStock
            ? await db.StockItems.AsNoTracking().Where(i => i.ArticleId != null && ids.Contains(i.ArticleId!.Value)).ToListAsync(ct)
            : [];
        var itemIds = items.Select(i => i.Id).ToList();
        var balances = withStock
            ? await db.StockBalances.AsNoTracking().Where(b => itemIds.Contains(b.StockItemId))
                      .ToDictionaryAsync(b => b.StockItemId, b => b.QuantityMilli, ct)
            : new Dictionary<Guid, long>();
        // Only items that track stock get a level, converted from thousandths. For example, 2500
        // becomes 2.5. A tracked item without a balance row shows 0.
        var stock = items.Where(i => i.TracksStock)
                         .ToDictionary(i => i.ArticleId!.Value, i => (decimal)balances.GetValueOrDefault(i.Id) / 1000);

        var list = rows.Select(a =>
        {
            // This lookup always succeeds, because rows was queried only for ids taken from the
            // matches keys.
            var d = matches[a.Id];
            return new SubstituteDto(a.Id, a.Name, a.Sku, a.UnitPriceMinor, a.UnitCode, d,
                                     SameDose: doseKey is not null && d is not null && Normalize(d) == doseKey,
                                     Stock: stock.TryGetValue(a.Id, out var q) ? q : null);
        })
        .OrderByDescending(x => x.SameDose)
        .ThenByDescending(x => x.Stock is null or > 0)          // me raf kur ka stok
        .ThenBy(x => x.UnitPriceMinor)                          // më i lirë si zgjedhja parazgjedhur
        .ThenBy(x => x.Name)
        .ToList();
        return new SubstitutesDto(substance, dose, list);
    }

    // ── Rregjistri ─────────────────────────────────────────────────────

    /// <summary>
    /// Rreshtat e recetave të ruajtura.
    /// Datat janë lokale, jo UTC: "barnat sot" = dita që sheh kasieri.
    /// </summary>
    public async Task<IReadOnlyList<RegisterRowDto>> RegisterAsync(string? from, string? to,
                                                                   bool controlledOnly, CancellationToken ct = default)
    {
        // "Today" is the local calendar day from the clock, so with no from or to the range covers
        // the last 30 local days through today.
        var today = DateOnly.FromDateTime(clock.ToLocal(clock.UtcNow).DateTime);
        var f = DateOnly.TryParse(from, out var df) ? df : today.AddDays(-30);
        var t = DateOnly.TryParse(to, out var dt) ? dt : today;
        // The end bound is midnight after the to day and is exclusive, so the whole last day is
        // included.
        var start = clock.ToUtc(new DateTimeOffset(f.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero));
        var end = clock.ToUtc(new DateTimeOffset(t.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero));

        // Every prescription is loaded with its lines and then filtered by IssuedAt in memory.
        var rows = (await db.Set<Prescription>().AsNoTracking().Include(p => p.Lines).ToListAsync(ct))
            .Where(p => p.IssuedAt >= start && p.IssuedAt < end);

        // Operator names are loaded once for lookup; an unknown operator shows as "—".
        var ops = await db.Operators.AsNoTracking()
                          .ToDictionaryAsync(o => o.Id, o => o.Name, ct);

        // Emits one row per line, newest prescription first. With controlledOnly set,
        // prescriptions without controlled lines contribute no rows.
        return rows.OrderByDescending(p => p.IssuedAt)
                   .SelectMany(p => p.Lines.Where(l => !controlledOnly || l.Controlled)
                                           .Select(l => new RegisterRowDto(
                                               p.Id, p.IssuedAt, p.CouponNumber, l.Name,
                                               (decimal)l.QuantityMilli / 1000, l.UnitCode,
                                               l.Controlled, p.Number, p.Doctor,
                                               ops.GetValueOrDefault(p.OperatorId) ?? "—")))
                   .ToList();
    }
}
