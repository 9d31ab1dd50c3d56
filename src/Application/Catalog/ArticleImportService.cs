/*
 * Turns an uploaded base64 CSV/XLSX file into article creates or updates for one business, with
 * prices kept as whole ten-thousandths. Every row is first converted to an upsert request and
 * checked for keys repeated within the file. The business's saved articles are then loaded once
 * and each row is matched by its key, in the order SKU, barcode, code, name. Writes go through the
 * catalog service, which also validates. A row that fails with an argument or invalid-operation
 * error is counted and reported, and the remaining rows still run. A dry run does the same checks
 * and counting but writes nothing and skips the cloud push.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelvoBex.Application.Cloud;
using TelvoBex.Domain;
using TelvoBex.Domain.Entities;
using TelvoBex.Persistence;

namespace TelvoBex.Application.Catalog;

/// <summary>Turns CSV/XLSX rows into catalogue articles (upsert; nothing deleted).</summary>
public sealed class ArticleImportService : IArticleImportService
{
    /// <summary>Largest accepted file after decoding, 8 MB.</summary>
    private const int MaxBytes = 8 * 1024 * 1024;

    /// <summary>Per-row failures returned in <see cref="ArticleImportResult.Errors" />.</summary>
    private const int MaxErrors = 200;

    /// <summary>Rows rendered back in <see cref="ArticleImportResult.Preview" />.</summary>
    private const int MaxPreview = 15;

    /// <summary>
    /// Maps each logical field to the header spellings it accepts. Get tries them in the listed
    /// order and uses the first one with a non-blank cell, and the lookup uses these strings
    /// exactly as written.
    /// </summary>
    private static readonly Dictionary<string, string[]> Aliases = new()
    {
        ["sku"] = ["sku", "kodiartikullit"],
        ["barcode"] = ["barcode", "barkodi", "barkod", "ean", "gtin"],
        ["code"] = ["kodi", "code", "shifra", "plu", "kodiishkurter", "shortcode"],
        ["name"] = ["name", "emri", "emertimi", "artikulli", "article", "title", "product", "produkti"],
        ["price"] = ["price", "cmimi", "unitprice", "pricewithvat", "cmimiper", "cmimieuro"],
        ["priceminor"] = ["unitpriceminor", "priceminor"],
        ["vat"] = ["vat", "vatletter", "tvsh", "tvshletter", "shkronjatvsh", "tvshshkronja"],
        ["unit"] = ["unit", "unitcode", "njesia", "njesiamatese", "uom"],
        ["category"] = ["category", "categorycode", "kategoria", "kategori"],
        ["active"] = ["active", "isactive", "aktiv", "aktive"],
        ["promoenabled"] = ["promoenabled", "promo", "offer", "oferta"],
        ["promoprice"] = ["promoprice", "offerprice", "cmimiioferte", "cmimiiofertes", "cmimioferte"],
        ["promostartson"] = ["promostartson", "promostart", "promofrom", "offerstart", "ofertaprej"],
        ["promoendson"] = ["promoendson", "promoend", "promoto", "offerend", "ofertaderi"],
        ["promodailyfrom"] = ["promodailyfrom", "promohourfrom", "promoorafrom"],
        ["promodailyto"] = ["promodailyto", "promohourto", "promoorato"],
        ["promoweekdays"] = ["promoweekdays", "promodays", "promoditet"],
    };

    /// <summary>
    /// Only read here, always without tracking. Every write goes through the catalog service.
    /// </summary>
    private readonly TelradorDbContext db;
    private readonly ICatalogService catalog;
    private readonly ICloudCatalogSyncService cloudCatalog;
    private readonly ILogger<ArticleImportService> logger;

    public ArticleImportService(
        TelradorDbContext db,
        ICatalogService catalog,
        ICloudCatalogSyncService cloudCatalog,
        ILogger<ArticleImportService> logger)
    {
        this.db = db;
        this.catalog = catalog;
        this.cloudCatalog = cloudCatalog;
        this.logger = logger;
    }

    public async Task<ArticleImportResult> ImportAsync(ArticleImportRequest request, CancellationToken ct = default)
    {
        if (request.BusinessId == Guid.Empty)
        {
            throw new ArgumentException("BusinessId is required.");
        }

        // The business is needed for IsVatPayer, which sets the default VAT letter and whether A,
        // D and E letters are swapped for C.
        var business = await db.Businesses.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == request.BusinessId, ct)
            ?? throw new InvalidOperationException("Business not found.");

        byte[] data;
        try
        {
            // Null content becomes an empty string, which decodes to zero bytes and fails the
            // empty-file check below instead of a null error.
            data = Convert.FromBase64String(request.ContentBase64 ?? "");
        }
        catch (FormatException)
        {
            throw new ArgumentException("The file could not be read.");
        }

        if (data.Length == 0)
        {
            throw new ArgumentException("The file is empty.");
        }

        // The limit applies to the decoded bytes, so the base64 text itself may be about a third
        // longer.
        if (data.Length > MaxBytes)
        {
            throw new ArgumentException("The file is larger than 8 MB.");
        }

        var rows = ArticleFileReader.Read(request.Format ?? "", data);

        var errors = new List<ArticleImportRowError>();
        // Only the error list is capped at MaxErrors. The failed counter keeps counting past it.
        void Fail(int row, string message)
        {
            if (errors.Count < MaxErrors)
            {
                errors.Add(new ArticleImportRowError(row, message));
            }
        }

        // Translate every row before writing anything, and catch the same key in two file rows up front.
        var failed = 0;
        var candidates = new List<Candidate>();
        var inFileKeys = new Dictionary<string, int>();
        foreach (var row in rows)
        {
            try
            {
                var payload = ToRequest(row, request.BusinessId, business.IsVatPayer);

                // The key is the first field present: SKU, then barcode, then code, then name. For
                // example, a row with barcode "590123" and no SKU gets the key "barcode:590123".
                var keyKind = payload.Sku is not null
                    ? "sku"
                    : payload.Barcode is not null ? "barcode" : payload.Code is not null ? "code" : "name";
                // Payload.Code has already been normalized by ArticleCodes.Normalize, so a code
                // key uses that normalized value. The trimmed, lower-cased value is also the
                // lookup key for saved articles.
                var keyValue = (payload.Sku ?? payload.Barcode ?? payload.Code ?? payload.Name).Trim().ToLowerInvariant();
                var inFileKey = $"{keyKind}:{keyValue}";

                // The first row with a key keeps it, and every later row with the same key fails,
                // naming the earlier row.
                if (inFileKeys.TryGetValue(inFileKey, out var earlier))
                {
                    throw new ArgumentException(
                        $"Same {(keyKind == "sku" ? "SKU" : keyKind == "barcode" ? "barcode" : keyKind == "code" ? "Kodi" : "name")} as row {earlier} in this file.");
                }

                inFileKeys[inFileKey] = row.Number;

                // A barcode that is not the row's key is still registered. This way two rows with
                // different SKUs but the same barcode are caught, and so is a later row keyed by
                // that barcode.
                if (payload.Barcode is not null && keyKind != "barcode")
                {
                    if (inFileKeys.TryGetValue($"barcode:{payload.Barcode.ToLowerInvariant()}", out var earlierBarcode))
                    {
                        throw new ArgumentException($"Same barcode as row {earlierBarcode} in this file.");
                    }

                    inFileKeys[$"barcode:{payload.Barcode.ToLowerInvariant()}"] = row.Number;
                }

                candidates.Add(new Candidate(row, payload, keyKind, keyValue));
            }
            catch (ArgumentException ex)
            {
                // Here only ArgumentException is expected, from the parsers in ToRequest or from
                // the duplicate checks. A failed row never becomes a candidate.
                failed++;
                Fail(row.Number, ex.Message);
            }
        }

        // All of the business's articles are read into memory once, and the lookups below run
        // against that snapshot, not the database.
        var existing = await db.Articles.AsNoTracking()
            .Where(x => x.BusinessId == request.BusinessId)
            .ToListAsync(ct);

        // Several saved articles can share a key, so group first and keep the first of each group.
        var bySku = existing
            .Where(x => !string.IsNullOrWhiteSpace(x.Sku))
            .GroupBy(x => x.Sku!.Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First());
        var byBarcode = existing
            .Where(x => !string.IsNullOrWhiteSpace(x.Barcode))
            .GroupBy(x => x.Barcode!.Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First());
        var byName = existing
            .GroupBy(x => x.Name.Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First());
        var byCode = existing
            .Where(x => !string.IsNullOrWhiteSpace(x.Code))
            .GroupBy(x => x.Code!.ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First());

        var created = 0;
        var updated = 0;
        var skipped = 0;
        var preview = new List<ArticleImportPreviewRow>();

        foreach (var candidate in candidates)
        {
            // Only the table for the row's own key kind is searched. A row keyed by SKU that finds
            // no SKU match is treated as new, even if an article with the same name already
            // exists.
            var current = candidate.KeyKind switch
            {
                "sku" => bySku.GetValueOrDefault(candidate.Key),
                "barcode" => byBarcode.GetValueOrDefault(candidate.Key),
                "code" => byCode.GetValueOrDefault(candidate.Key),
                _ => byName.GetValueOrDefault(candidate.Key),
            };

            // Skipped rows are not validated, so they can never add to the failed count.
            if (current is not null && !request.UpdateExisting)
            {
                skipped++;
                AddPreview(candidate, "skip");
                continue;
            }

            try
            {
                // The with-expression copies the request and replaces only Barcode. The
                // candidate's own request is left as read, and that is what the preview shows.
                var payload = candidate.Request with
                {
                    // A matched article keeps its saved barcode unless the file brings one of its own.
                    Barcode = current is not null && string.IsNullOrWhiteSpace(candidate.Request.Barcode)
                        ? current.Barcode
                        : candidate.Request.Barcode,
                };

                // Imported rows are validated the same way as any other save.
                await catalog.ValidateArticleAsync(payload, current?.Id, ct);

                if (!request.DryRun)
                {
                    if (current is null)
                    {
                        // Both writes pass recordHistory: false.
                        await catalog.CreateArticleAsync(payload, ct, recordHistory: false);
                    }
                    else
                    {
                        await catalog.UpdateArticleAsync(current.Id, payload, recordHistory: false, ct: ct);
                    }
                }

                // The counters also move during a dry run, so a check reports what a real run
                // would create or update.
                if (current is null)
                {
                    created++;
                }
                else
                {
                    updated++;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                // Validation or save errors only fail this row, which then gets no preview entry.
                failed++;
                Fail(candidate.Source.Number, ex.Message);
                continue;
            }

            AddPreview(candidate, current is null ? "create" : "update");
        }

        // A push failure is only logged, so the import result is still returned after articles
        // have been saved.
        if (!request.DryRun && (created > 0 || updated > 0))
        {
            try
            {
                await cloudCatalog.PushPendingAsync(ct);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Catalog cloud push after import failed; the next sync retries.");
            }
        }

        logger.LogInformation(
            "Article import ({Mode}): {Created} created, {Updated} updated, {Skipped} skipped, {Failed} failed.",
            request.DryRun ? "check" : "saved", created, updated, skipped, failed);

        // Each row read either failed in translation or became a candidate, and each candidate was
        // skipped, failed, created or updated. The four counts therefore add up to rows.Count.
        return new ArticleImportResult(
            request.DryRun,
            rows.Count,
            created,
            updated,
            skipped,
            failed,
            errors,
            preview);

        // The preview holds the first MaxPreview created, updated or skipped rows in file order,
        // and later rows are counted but not shown.
        void AddPreview(Candidate candidate, string action)
        {
            if (preview.Count >= MaxPreview)
            {
                return;
            }

            preview.Add(new ArticleImportPreviewRow(
                candidate.Source.Number,
                action,
                candidate.Request.Sku,
                candidate.Request.Name,
                FormatPrice(candidate.Request.UnitPriceMinor),
                candidate.Request.VatLetter,
                candidate.Request.UnitCode,
                candidate.Request.CategoryCode));
        }
    }

    /// <summary>
    /// Throws ArgumentException for a missing name or price, or for any value that cannot be
    /// parsed. The caller records that as a row failure.
    /// </summary>
    private static UpsertArticleRequest ToRequest(ImportRow row, Guid businessId, bool isVatPayer)
    {
        // Returns the first non-blank cell among the field's aliases, trimmed, or null when none
        // has a value.
        string? Get(string field)
        {
            foreach (var key in Aliases[field])
            {
                if (row.Cells.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }

        var name = Get("name") ?? throw new ArgumentException("Name is missing.");
        if (name.Length > 200)
        {
            throw new ArgumentException("Name is longer than 200 characters.");
        }

        // A priceminor column wins over price. NumberStyles.None rejects signs, separators and
        // spaces, so "2499900" (249.99) is accepted but "-5" or "2 499" is not.
        var priceMinor = Get("priceminor") switch
        {
            { } raw when !long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out _) =>
                throw new ArgumentException($"unitPriceMinor '{raw}' is not a whole number."),
            { } raw => long.Parse(raw, NumberStyles.None, CultureInfo.InvariantCulture),
            null => ParsePrice(Get("price") ?? throw new ArgumentException("Price is missing."), "Price"),
        };

        var promoPriceRaw = Get("promoprice");
        // The offer flag column decides when it is given; without it, an offer price switches the
        // offer on.
        var promoActive = ParseBool(Get("promoenabled"), promoPriceRaw is not null);
        // An offer price uses the same parser and limits as the normal price.
        var promoPrice = promoPriceRaw is null ? (long?)null : ParsePrice(promoPriceRaw, "Offer price");

        var sku = Get("sku");
        var barcode = Get("barcode");
        var code = Get("code");

        // An empty VAT cell falls back to VatLetterRules.DefaultLetter for this business. The
        // letter is upper-cased, so "a" and "A" are the same.
        var requestedVat = (Get("vat") ?? VatLetterRules.DefaultLetter(isVatPayer)).ToUpperInvariant();
        string? originalVat = null;

        // A non-payer keeps an A, D or E letter aside and sends C in its place.
        if (!isVatPayer && requestedVat is "A" or "D" or "E")
        {
            originalVat = requestedVat;
            requestedVat = "C";
        }

        // Missing unit and category cells default to "EA" and "TT", and a missing active cell
        // means active.
        return new UpsertArticleRequest(
            businessId,
            sku,
            name,
            priceMinor,
            requestedVat,
            Get("unit") ?? "EA",
            Get("category") ?? "TT",
            ParseBool(Get("active"), true),
            promoActive,
            promoPrice,
            ParseDate(Get("promostartson")),
            ParseDate(Get("promoendson")),
            Get("promodailyfrom"),
            Get("promodailyto"),
            Get("promoweekdays"),
            ArticleCodes.Normalize(code),
            originalVat,
            barcode);
    }

    /// <summary>"249.9900", "249,99" and "249,9900 €" are the same price; any 5th decimal is refused, never rounded.</summary>
    public static long ParsePrice(string raw, string label)
    {
        // Spaces, including grouping spaces like "1 249,99", and the euro sign are removed before
        // parsing.
        var cleaned = new string(raw.Where(c => !char.IsWhiteSpace(c) && c != '€').ToArray());
        if (cleaned.Length == 0)
        {
            throw new ArgumentException($"{label} is missing.");
        }

        // The last separator is the decimal one; anything before it is a grouping mistake we still accept.
        var comma = cleaned.LastIndexOf(',');
        // With both separators, the later one is the decimal point. "1.249,99" becomes "1249.99"
        // and "1,249.99" becomes "1249.99". A lone comma is the decimal point, so "1,249" parses
        // as 1.249.
        var dot = cleaned.LastIndexOf('.');
        if (comma >= 0 && dot >= 0)
        {
            cleaned = comma > dot ? cleaned.Replace(".", "").Replace(',', '.') : cleaned.Replace(",", "");
        }
        else if (comma >= 0)
        {
            cleaned = cleaned.Replace(',', '.');
        }

        // AllowDecimalPoint alone accepts one point and no sign, so "1.249.99" or "-3" fails here
        // as not a number.
        if (!decimal.TryParse(cleaned, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var parsed))
        {
            throw new ArgumentException($"{label} '{raw}' is not a number.");
        }

        if (parsed < 0)
        {
            throw new ArgumentException($"{label} cannot be negative.");
        }

        // 249.99 scales to 2499900 and passes. 0.00005 scales to 0.5, is not whole, and is
        // refused.
        var scaled = parsed * 10000m;
        if (scaled != decimal.Truncate(scaled))
        {
            throw new ArgumentException($"{label} '{raw}' has more than 4 decimals. Prices are never rounded; shorten it.");
        }

        // The cap keeps the scaled value well inside the long range before the cast.
        if (scaled > 9_000_000_000_000m)
        {
            throw new ArgumentException($"{label} '{raw}' is too large.");
        }

        return (long)scaled;
    }

    /// <summary>
    /// A blank value returns the fallback. Any word not in either list throws, so a typo fails the
    /// row instead of becoming false.
    /// </summary>
    private static bool ParseBool(string? raw, bool fallback)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return fallback;
        }

        return raw.Trim().ToLowerInvariant() switch
        {
            "true" or "yes" or "po" or "active" or "aktiv" or "1" or "x" or "y" => true,
            "false" or "no" or "jo" or "inactive" or "joaktiv" or "0" or "n" => false,
            _ => throw new ArgumentException($"'{raw}' is not yes/no."),
        };
    }

    private static string? ParseDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var value = raw.Trim();

        // Excel stores dates as serial numbers.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial)
            && serial is > 20000 and < 80000)
        {
            // Serials between 20000 and 80000 cover roughly the years 1954 to 2119. Any time of
            // day in the serial is dropped by the date-only format.
            return DateTime.FromOADate(serial).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        string[] formats = ["yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy", "d/M/yyyy"];
        // A number outside the serial range also ends up here and fails. Single-digit forms such
        // as "3.7.2024" are accepted.
        if (DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            return parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        throw new ArgumentException($"Date '{raw}' is not valid (use yyyy-MM-dd or dd.MM.yyyy).");
    }

    private static string FormatPrice(long minor)
    {
        // Only two trailing zeros are trimmed: 2499900 gives "249.9900" and then "249.99", 2500000
        // gives "250.00", and 2499950 stays "249.9950".
        var text = (minor / 10000m).ToString("0.0000", CultureInfo.InvariantCulture);
        return text.EndsWith("00") ? text[..^2] : text;
    }

    /// <summary>
    /// Key is the trimmed, lower-cased value of the field named by KeyKind, and it is used as is to
    /// look up saved articles.
    /// </summary>
    private sealed record Candidate(ImportRow Source, UpsertArticleRequest Request, string KeyKind, string Key);
}
