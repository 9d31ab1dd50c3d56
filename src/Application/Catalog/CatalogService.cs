/*
 * Serves catalog reference data (VAT rates, units of measure, categories) and creates, updates,
 * lists and fetches articles through the EF Core context. Reads are no-tracking and are ordered in
 * memory after loading. Each article write first runs the full validation, may screen the price
 * change against the operator's permission, adds an optional audit row and saves once, then may
 * push pending catalog changes to the cloud. The operator behind audit rows and the price screen
 * is resolved from the request's bearer token through the auth service. Which VAT letters are
 * offered or accepted depends on whether the business is a VAT payer.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelvoBex.Application.Auth;
using TelvoBex.Application.Cloud;
using TelvoBex.Domain;
using TelvoBex.Domain.Entities;
using TelvoBex.Features.Catalog.Barcodes;
using TelvoBex.Features.Catalog.Fields;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Application.Catalog;

/// <summary>
/// Every public write goes through validation before any entity is touched, so a thrown exception
/// leaves the context without pending changes from that call.
/// </summary>
public sealed class CatalogService : ICatalogService
{
    /// <summary>
    /// One context serves all queries and saves; UpdateArticleAsync depends on its change tracking
    /// to persist edits.
    /// </summary>
    private TelradorDbContext _db;

    /// <summary>
    /// Used only through TryPushCloudAsync, after a successful save.
    /// </summary>
    private ICloudCatalogSyncService _cloudCatalog;

    /// <summary>
    /// Supplies UtcNow for audit timestamps and LocalNow for the promo-active flag, and is handed
    /// to ArticleFieldService for searches.
    /// </summary>
    private ITelradorClock _clock;

    /// <summary>
    /// Source of the Authorization header and of request-scoped services; with no current
    /// HttpContext no session is found.
    /// </summary>
    private IHttpContextAccessor _http;

    /// <summary>
    /// Turns a bearer token into a session that carries the operator's id and role.
    /// </summary>
    private IAuthService _auth;

    private ILogger<CatalogService> _logger;

    public CatalogService(
        TelradorDbContext db,
        ICloudCatalogSyncService cloudCatalog,
        ITelradorClock clock,
        IHttpContextAccessor http,
        IAuthService auth,
        ILogger<CatalogService> logger)
    {
        _db = db;
        _cloudCatalog = cloudCatalog;
        _clock = clock;
        _http = http;
        _auth = auth;
        _logger = logger;
    }

    /// <summary>
    /// The three lists are awaited one after another because a single DbContext must not run
    /// overlapping async operations.
    /// </summary>
    public async Task<CatalogReferenceDto> GetReferenceAsync(bool activeOnly = true, CancellationToken ct = default)
    {
        IReadOnlyList<VatRateDto> vatRates = await ListVatRatesAsync(activeOnly, ct);
        IReadOnlyList<UnitOfMeasureDto> units = await ListUnitsAsync(activeOnly, ct);
        IReadOnlyList<CategoryDto> categories = await ListCategoriesAsync(activeOnly, ct);
        return new CatalogReferenceDto(vatRates, units, categories);
    }

    /// <summary>
    /// The active filter runs in the database, while the VAT-payer rule and the ordering by letter
    /// run in memory over the loaded rows.
    /// </summary>
    public async Task<IReadOnlyList<VatRateDto>> ListVatRatesAsync(bool activeOnly = true, CancellationToken ct = default)
    {
        IQueryable<VatRate> query = _db.VatRates.AsNoTracking();
        if (activeOnly)
        {
            query = query.Where(x => x.IsActive);
        }

        List<VatRate> rows = await query.ToListAsync(ct);
        // Payer status comes from the first business by id, not from a parameter, so every caller
        // sees the same letter set.
        bool isVatPayer = await IsCurrentVatPayerAsync(ct);
        return (from x in rows
                where VatLetterRules.IsAllowed(isVatPayer, x.Letter)
                orderby x.Letter
                select x).Select(ToDto).ToList();
    }

    /// <summary>
    /// With activeOnly false, inactive units are included; ordering by Code happens after loading.
    /// </summary>
    public async Task<IReadOnlyList<UnitOfMeasureDto>> ListUnitsAsync(bool activeOnly = true, CancellationToken ct = default)
    {
        IQueryable<UnitOfMeasure> query = _db.UnitsOfMeasure.AsNoTracking();
        if (activeOnly)
        {
            query = query.Where(x => x.IsActive);
        }

        List<UnitOfMeasure> list = await query.ToListAsync(ct);
        return (from x in list
                orderby x.Code
                select x).Select(ToDto).ToList();
    }

    /// <summary>
    /// Same shape as ListUnitsAsync: an optional active filter in the query, then ordering by Code
    /// in memory.
    /// </summary>
    public async Task<IReadOnlyList<CategoryDto>> ListCategoriesAsync(bool activeOnly = true, CancellationToken ct = default)
    {
        IQueryable<Category> query = _db.Categories.AsNoTracking();
        if (activeOnly)
        {
            query = query.Where(x => x.IsActive);
        }

        List<Category> list = await query.ToListAsync(ct);
        return (from x in list
                orderby x.Code
                select x).Select(ToDto).ToList();
    }

    /// <summary>
    /// Example: " ltr " becomes "LTR" (length 3) and passes; "ea ch" is rejected by NormalizeCode
    /// before the length check; a null code becomes "" and fails the 1–16 range.
    /// </summary>
    public async Task<UnitOfMeasureDto> CreateUnitAsync(UpsertUnitRequest request, CancellationToken ct = default)
    {
        string code = NormalizeCode(request.Code);
        string name = (request.Name ?? "").Trim();
        int length = code.Length;
        if (length < 1 || length > 16)
        {
            throw new ArgumentException("Unit code must be 1–16 characters (e.g. EA, LTR).");
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Unit name is required.");
        }

        // Uniqueness is checked against the normalized code, so "ltr" and "LTR" count as the same
        // unit.
        if (await _db.UnitsOfMeasure.AnyAsync(x => x.Code == code, ct))
        {
            throw new InvalidOperationException("Njësia '" + code + "' ekziston tashmë.");
        }

        // A blank description is stored as null rather than as an empty string.
        UnitOfMeasure unitOfMeasure = new UnitOfMeasure
        {
            Code = code,
            Name = name,
            Description = TrimOrNull(request.Description)
        };
        _db.UnitsOfMeasure.Add(unitOfMeasure);
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Created unit {Code} ({Name}).", unitOfMeasure.Code, unitOfMeasure.Name);
        return ToDto(unitOfMeasure);
    }

    /// <summary>
    /// Mirrors CreateUnitAsync for categories: normalize, check length and name, reject a duplicate
    /// code, insert, save and log.
    /// </summary>
    public async Task<CategoryDto> CreateCategoryAsync(UpsertCategoryRequest request, CancellationToken ct = default)
    {
        string code = NormalizeCode(request.Code);
        string name = (request.Name ?? "").Trim();
        int length = code.Length;
        if (length < 1 || length > 16)
        {
            throw new ArgumentException("Category code must be 1–16 characters (e.g. TT, AU).");
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Category name is required.");
        }

        if (await _db.Categories.AnyAsync(x => x.Code == code, ct))
        {
            throw new InvalidOperationException("Kategoria '" + code + "' ekziston tashmë.");
        }

        Category category = new Category
        {
            Code = code,
            Name = name,
            Description = TrimOrNull(request.Description)
        };
        _db.Categories.Add(category);
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Created category {Code} ({Name}).", category.Code, category.Name);
        return ToDto(category);
    }

    /// <summary>
    /// The filters compose: businessId limits rows to one business, activeOnly true keeps active
    /// rows only, and null or false applies no active filter.
    /// </summary>
    public async Task<IReadOnlyList<ArticleDto>> ListArticlesAsync(
        Guid? businessId = null, string? q = null, bool? activeOnly = true,
        CancellationToken ct = default)
    {
        IQueryable<Article> query = _db.Articles.AsNoTracking();
        if (businessId.HasValue)
        {
            Guid bid = businessId.Value;
            query = query.Where(x => x.BusinessId == bid);
        }

        if (activeOnly == true)
        {
            query = query.Where(x => x.IsActive);
        }

        if (!string.IsNullOrWhiteSpace(q))
        {
            string term = q.Trim();
            // ArticleFieldService yields searchable text keyed by article id; matching runs in
            // memory with string.Contains, which is ordinal and case-sensitive, and only the ids
            // that match are carried into the query.
            List<Guid> byFields = (await new ArticleFieldService(_db, _clock).SearchTextAsync(ct))
                .Where(x => x.Value.Contains(term)).Select(x => x.Key).ToList();
            // The search term is matched as a substring of the name, SKU, barcode, code or the
            // text of the searchable extra fields; null optional fields are skipped.
            query = query.Where(x => x.Name.Contains(term) ||
                                     (x.Sku != null && x.Sku.Contains(term)) ||
                                     (x.Barcode != null && x.Barcode.Contains(term)) ||
                                     (x.Code != null && x.Code.Contains(term)) ||
                                     byFields.Contains(x.Id));
        }

        List<Article> rows = await query.ToListAsync(ct);
        // The barcode map is loaded without a business or id filter and then looked up per row; an
        // article with no entry gets an empty list from ToDto.
        Dictionary<Guid, IReadOnlyList<string>> barcodes =
            await ArticleBarcodeService.ByArticleAsync(_db, ct);
        return rows.OrderBy(x => x.Name).Select(x => ToDto(x, barcodes.GetValueOrDefault(x.Id))).ToList();
    }

    public async Task<ArticleDto?> GetArticleAsync(Guid id, CancellationToken ct = default)
    {
        // Returns null when no article has the id; otherwise the DTO carries its extra barcodes.
        Article? article = await _db.Articles.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        return (article != null) ? (await WithBarcodesAsync(article, ct)) : null;
    }

    /// <summary>
    /// Validation runs first, then the optional price screen, then entity building, the audit row
    /// and a single save, and the cloud push comes last so it sees the saved row.
    /// </summary>
    public async Task<ArticleDto> CreateArticleAsync(UpsertArticleRequest request, CancellationToken ct = default, bool pushToCloud = true, bool recordHistory = true, bool enforceAdminPriceScreen = false)
    {
        await ValidateArticleAsync(request, ct);
        // A new article sets a price whenever it has one or a promotion.
        if (enforceAdminPriceScreen && (request.UnitPriceMinor != 0 || request.PromoEnabled))
        {
            await EnforcePriceScreenAsync(ct);
        }

        Article entity = new Article
        {
            BusinessId = request.BusinessId,
            Sku = TrimOrNull(request.Sku),
            Barcode = TrimOrNull(request.Barcode),
            Code = ArticleCodes.Normalize(request.Code),
            Name = request.Name.Trim(),
            UnitPriceMinor = request.UnitPriceMinor,
            VatLetter = NormalizeLetter(request.VatLetter),
            UnitCode = request.UnitCode.Trim().ToUpperInvariant(),
            CategoryCode = request.CategoryCode.Trim().ToUpperInvariant(),
            IsActive = request.IsActive,
            VatLetterWhenPayer = WhenPayer(request.VatLetterWhenPayer)
        };
        ApplyPromo(entity, request);
        _db.Articles.Add(entity);
        if (recordHistory)
        {
            // The audit row is added before SaveChangesAsync, so the article and its history entry
            // go into the same save; the "before" side is null for a create.
            _db.AuditLogs.Add(await ArticleAuditAsync("Article.Create", entity.Id,
                AuditArticlePayload.From(null, AuditArticlePayload.Capture(entity)), ct));
        }
        await _db.SaveChangesAsync(ct);
        if (pushToCloud)
        {
            await TryPushCloudAsync(ct);
        }

        // Mapped without barcodes, so a newly created article reports an empty barcode list.
        return ToDto(entity);
    }

    public async Task<ArticleDto?> UpdateArticleAsync(Guid id, UpsertArticleRequest request, CancellationToken ct = default, bool pushToCloud = true, bool recordHistory = true, bool enforceAdminPriceScreen = false)
    {
        // The article's own id is excluded from the uniqueness checks so it does not clash with
        // itself; validation comes before the lookup, so an invalid request for an unknown id
        // throws rather than returning null.
        await ValidateArticleAsync(request, ct, id);
        // Loaded with tracking so the property assignments below are written by SaveChangesAsync.
        Article article = await _db.Articles.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (article == null)
        {
            return null;
        }

        // The price screen looks at the article as stored, before any field is overwritten.
        if (enforceAdminPriceScreen
            && TelvoBex.Application.Permissions.ArticlePermissions.ForUpdate(ToDto(article), request)
                .Contains(TelvoBex.Application.Permissions.PermissionCatalog.ArticlePrice))
        {
            await EnforcePriceScreenAsync(ct);
        }

        // Capture the "before" shape for the audit trail.
        AuditArticlePayload.Snapshot auditBefore = AuditArticlePayload.Capture(article);
        article.BusinessId = request.BusinessId;
        article.Sku = TrimOrNull(request.Sku);
        article.Barcode = TrimOrNull(request.Barcode);
        article.Code = ArticleCodes.Normalize(request.Code);
        article.Name = request.Name.Trim();
        article.UnitPriceMinor = request.UnitPriceMinor;
        article.VatLetter = NormalizeLetter(request.VatLetter);
        // Saving an explicit letter clears the pending flag.
        article.VatLetterPending = false;
        // Example: a request with "D" stores "D"; a request with no valid payer letter and a new
        // VatLetter "C" keeps the stored value; any other VatLetter clears it.
        string? payerLetter = WhenPayer(request.VatLetterWhenPayer);
        if (payerLetter != null)
        {
            article.VatLetterWhenPayer = payerLetter;
        }
        else if (article.VatLetter != "C")
        {
            article.VatLetterWhenPayer = null;
        }

        article.UnitCode = request.UnitCode.Trim().ToUpperInvariant();
        article.CategoryCode = request.CategoryCode.Trim().ToUpperInvariant();
        article.IsActive = request.IsActive;
        ApplyPromo(article, request);
        // Clearing CloudSyncedAt marks the article as changed since the last cloud sync.
        article.CloudSyncedAt = null;
        if (recordHistory)
        {
            _db.AuditLogs.Add(await ArticleAuditAsync("Article.Update", article.Id,
                AuditArticlePayload.From(auditBefore, AuditArticlePayload.Capture(article)), ct));
        }
        await _db.SaveChangesAsync(ct);
        if (pushToCloud)
        {
            await TryPushCloudAsync(ct);
        }

        // Unlike the create path, the result is reloaded with the article's extra barcodes.
        return await WithBarcodesAsync(article, ct);
    }

    private async Task<ArticleDto> WithBarcodesAsync(Article entity, CancellationToken ct)
    {
        // Ordered by creation time, with an ordinal tie-break on code, so two barcodes created at
        // the same instant still come out in a stable order.
        List<string> codes = (await _db.ArticleBarcodes.AsNoTracking()
            .Where(b => b.ArticleId == entity.Id).ToListAsync(ct))
            .OrderBy(b => b.CreatedAt).ThenBy(b => b.Code, StringComparer.Ordinal)
            .Select(b => b.Code).ToList();
        return ToDto(entity, codes);
    }

    private async Task<AuditLog> ArticleAuditAsync(string action, Guid articleId, string? details, CancellationToken ct)
    {
        // OperatorId is null when the request carries no usable session, for example outside an
        // HTTP request.
        return new AuditLog
        {
            OperatorId = await CurrentOperatorIdAsync(ct), Action = action,
            EntityType = "Article", EntityId = articleId.ToString(),
            Details = details, At = _clock.UtcNow
        };
    }

    private async Task<Guid?> CurrentOperatorIdAsync(CancellationToken ct)
        => (await CurrentSessionAsync(ct))?.Operator.Id;

    private async Task<SessionInfoDto?> CurrentSessionAsync(CancellationToken ct)
    {
        // With no HttpContext the null-conditional chain yields null and the method returns null.
        string? headerValue = _http.HttpContext?.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(headerValue) ||
            !headerValue.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Example: "bearer abc " passes the case-insensitive prefix check and yields token "abc";
        // "Bearer    " trims to an empty token and returns null.
        string token = headerValue["Bearer ".Length..].Trim();
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        return await _auth.GetSessionAsync(token, ct);
    }

    /// <summary>
    /// The admin price screen: a price set or changed through the HTTP path needs the
    /// article.price permission of the signed-in operator (admins always hold it). Without a
    /// session there is no operator to screen, and the endpoint's own gate applies.
    /// </summary>
    private async Task EnforcePriceScreenAsync(CancellationToken ct)
    {
        var http = _http.HttpContext;
        var session = await CurrentSessionAsync(ct);
        if (http is null || session is null)
        {
            return;
        }

        // The permission service is resolved from the current request's services on each call
        // instead of through the constructor.
        var permissions = http.RequestServices.GetRequiredService<TelvoBex.Application.Permissions.PermissionService>();
        // A denied check throws, which stops the create or update before any field is changed or
        // saved.
        if (!await permissions.CanAsync(session.Operator.Id, session.Operator.Role,
                TelvoBex.Application.Permissions.PermissionCatalog.ArticlePrice, ct))
        {
            throw new InvalidOperationException("Nuk keni qasje për ndryshimin e çmimit të artikullit.");
        }
    }

    /// <summary>
    /// A failed push is logged and swallowed, so the save already made stands and the caller still
    /// gets a result.
    /// </summary>
    private async Task TryPushCloudAsync(CancellationToken ct)
    {
        try { await _cloudCatalog.PushPendingAsync(ct); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Catalog cloud push failed; heartbeat will retry.");
        }
    }

    /// <summary>
    /// Public entry point that only reorders arguments: the private overload takes the token before
    /// the excluded id.
    /// </summary>
    public Task ValidateArticleAsync(UpsertArticleRequest request, Guid? excludeArticleId = null, CancellationToken ct = default)
    {
        return ValidateArticleAsync(request, ct, excludeArticleId);
    }

    /// <summary>
    /// Cheap request checks come first, then lookups of the business, VAT rate, unit and category,
    /// then the promo rules and the per-business uniqueness of SKU, barcode and code.
    /// </summary>
    private async Task ValidateArticleAsync(UpsertArticleRequest request, CancellationToken ct, Guid? excludeArticleId = null)
    {
        if (request.BusinessId == Guid.Empty)
        {
            throw new ArgumentException("BusinessId is required.");
        }

        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ArgumentException("Name is required.");
        }

        if (request.UnitPriceMinor < 0)
        {
            throw new ArgumentException("UnitPriceMinor must be >= 0.");
        }

        if (string.IsNullOrWhiteSpace(request.VatLetter))
        {
            throw new ArgumentException("VatLetter is required.");
        }

        if (string.IsNullOrWhiteSpace(request.UnitCode))
        {
            throw new ArgumentException("UnitCode is required.");
        }

        if (string.IsNullOrWhiteSpace(request.CategoryCode))
        {
            throw new ArgumentException("CategoryCode is required.");
        }

        // The business is needed both to confirm it exists and to know its VAT-payer status for
        // the letter rule below.
        Business? business = await _db.Businesses.AsNoTracking().FirstOrDefaultAsync(x => x.Id == request.BusinessId, ct);
        if (business == null)
        {
            throw new InvalidOperationException("Business not found.");
        }

        string vat = NormalizeLetter(request.VatLetter);
        // The letter must belong to an active VAT rate and also be allowed for the business's
        // payer status; both checks use the upper-cased letter.
        if (!await _db.VatRates.AnyAsync(x => x.Letter == vat && x.IsActive, ct))
        {
            throw new ArgumentException("VatLetter '" + vat + "' is invalid.");
        }

        if (!VatLetterRules.IsAllowed(business.IsVatPayer, vat))
        {
            throw new ArgumentException(VatLetterRules.RejectMessage(vat));
        }

        string unit = request.UnitCode.Trim().ToUpperInvariant();
        if (!await _db.UnitsOfMeasure.AnyAsync(x => x.Code == unit && x.IsActive, ct))
        {
            throw new ArgumentException("UnitCode '" + unit + "' is invalid.");
        }

        string category = request.CategoryCode.Trim().ToUpperInvariant();
        if (!await _db.Categories.AnyAsync(x => x.Code == category && x.IsActive, ct))
        {
            throw new ArgumentException("CategoryCode '" + category + "' is invalid.");
        }

        ValidatePromo(request);
        string? sku = TrimOrNull(request.Sku);
        if (sku != null)
        {
            // With excludeArticleId null every article of the business counts, which is the create
            // case.
            bool exists = await _db.Articles.AnyAsync(x => x.BusinessId == request.BusinessId && x.Sku == sku && (excludeArticleId == null || x.Id != excludeArticleId), ct);
            if (exists)
            {
                throw new InvalidOperationException("SKU '" + sku + "' already exists for this business.");
            }
        }

        string? barcode = TrimOrNull(request.Barcode);
        if (barcode != null)
        {
            if (!ArticleBarcodeRules.IsValid(barcode))
            {
                throw new ArgumentException(
                    $"Barkodi “{barcode}” nuk vlen: vetëm shkronja, shifra dhe - . _ / +, deri në 64 shenja.");
            }

            // Ownership is resolved by ArticleBarcodeService; on update, a barcode the article
            // itself already owns is accepted.
            Article? owner = await ArticleBarcodeService.FindOwnerAsync(
                _db, request.BusinessId, barcode, ct);
            if (owner != null && owner.Id != excludeArticleId)
            {
                throw new InvalidOperationException($"Barcode '{barcode}' already belongs to another article.");
            }
        }

        // Optional article code, unique per business like a SKU.
        string? code = ArticleCodes.Normalize(request.Code);
        if (code != null)
        {
            // A code clashes with another article's code or primary barcode; if neither matches,
            // the extra barcode table is checked, and the first match's name goes into the
            // message.
            string? otherName = await _db.Articles.AsNoTracking()
                .Where(x => x.BusinessId == request.BusinessId
                            && (x.Code == code || x.Barcode == code)
                            && (excludeArticleId == null || x.Id != excludeArticleId))
                .Select(x => x.Name).FirstOrDefaultAsync(ct);
            if (otherName == null)
            {
                otherName = await _db.ArticleBarcodes.AsNoTracking()
                    .Where(b => b.BusinessId == request.BusinessId && b.Code == code
                                && (excludeArticleId == null || b.ArticleId != excludeArticleId))
                    .Join(_db.Articles, b => b.ArticleId, a => a.Id, (b, a) => a.Name)
                    .FirstOrDefaultAsync(ct);
            }

            if (otherName != null)
            {
                throw new InvalidOperationException($"Kodi '{code}' e ka tashmë artikulli “{otherName}”.");
            }
        }
    }

    private async Task<bool> IsCurrentVatPayerAsync(CancellationToken ct)
    {
        // Takes the first business ordered by id; when there is none, the result defaults to true
        // and the catalog is treated as a VAT payer's.
        return ((await _db.Businesses.AsNoTracking().OrderBy(x => x.Id).FirstOrDefaultAsync(ct))?.IsVatPayer).GetValueOrDefault(true);
    }

    /// <summary>
    /// Throws on null; callers reach it only after the letter has been checked for null or
    /// whitespace.
    /// </summary>
    private static string NormalizeLetter(string letter) =>
        letter.Trim().ToUpperInvariant();

    /// <summary>
    /// Trims and upper-cases; a null code becomes "" and is left for the caller's length check,
    /// while any inner whitespace throws.
    /// </summary>
    private static string NormalizeCode(string? code)
    {
        string normalized = (code ?? "").Trim().ToUpperInvariant();
        if (normalized.Any(char.IsWhiteSpace))
        {
            throw new ArgumentException("Code cannot contain spaces.");
        }

        return normalized;
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null so optional fields are stored as null.
    /// </summary>
    private static string? TrimOrNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static VatRateDto ToDto(VatRate x)
    {
        return new VatRateDto(x.Letter, x.RatePercent, x.IsExempt, x.IsActive);
    }

    private static UnitOfMeasureDto ToDto(UnitOfMeasure x)
    {
        return new UnitOfMeasureDto(x.Code, x.Name, x.Description, x.IsActive);
    }

    private static CategoryDto ToDto(Category x)
    {
        return new CategoryDto(x.Code, x.Name, x.Description, x.IsActive);
    }

    /// <summary>
    /// Returns early when the promo is off, so promo fields in the request are then ignored.
    /// </summary>
    private static void ValidatePromo(UpsertArticleRequest request)
    {
        if (!request.PromoEnabled)
        {
            return;
        }

        // Example: with a regular price of 1000, a promo price of null or 0 is rejected here, 1000
        // is rejected below, and 900 passes.
        if ((request.PromoPriceMinor ?? 0) <= 0)
        {
            throw new ArgumentException("PromoPriceMinor is required when the offer is enabled.");
        }

        if (request.PromoPriceMinor!.Value >= request.UnitPriceMinor)
        {
            throw new ArgumentException("Offer price must be lower than the regular price.");
        }

        string? startsOn = ArticlePromo.NormalizeDate(request.PromoStartsOn);
        string? endsOn = ArticlePromo.NormalizeDate(request.PromoEndsOn);
        // Dates are compared in their normalized string form with ordinal order; a missing start
        // or end skips the check.
        if (startsOn != null && endsOn != null && string.CompareOrdinal(endsOn, startsOn) < 0)
        {
            throw new ArgumentException("Promo end date must be on or after the start date.");
        }

        string? dailyFrom = ArticlePromo.NormalizeTime(request.PromoDailyFrom);
        string? dailyTo = ArticlePromo.NormalizeTime(request.PromoDailyTo);
        // Exactly one daily hour is rejected; both or neither pass.
        if ((dailyFrom == null) != (dailyTo == null))
        {
            throw new ArgumentException("Set both daily offer hours, or neither.");
        }

        // The result is discarded here; ApplyPromo calls it again to store the value.
        ArticlePromo.NormalizeWeekdays(request.PromoWeekdays);
    }

    /// <summary>
    /// A disabled promo clears every promo field, so no stale promo data stays on the article.
    /// </summary>
    private static void ApplyPromo(Article entity, UpsertArticleRequest request)
    {
        if (!request.PromoEnabled)
        {
            entity.PromoEnabled = false;
            entity.PromoPriceMinor = null;
            entity.PromoStartsOn = null;
            entity.PromoEndsOn = null;
            entity.PromoDailyFrom = null;
            entity.PromoDailyTo = null;
            entity.PromoWeekdays = null;
            return;
        }

        entity.PromoEnabled = true;
        entity.PromoPriceMinor = request.PromoPriceMinor;
        entity.PromoStartsOn = ArticlePromo.NormalizeDate(request.PromoStartsOn);
        entity.PromoEndsOn = ArticlePromo.NormalizeDate(request.PromoEndsOn);
        entity.PromoDailyFrom = ArticlePromo.NormalizeTime(request.PromoDailyFrom);
        entity.PromoDailyTo = ArticlePromo.NormalizeTime(request.PromoDailyTo);
        entity.PromoWeekdays = ArticlePromo.NormalizeWeekdays(request.PromoWeekdays);
    }

    /// <summary>
    /// Only letters that VatLetterRules.Normalize maps to A, D or E are kept; anything else,
    /// including null, yields null.
    /// </summary>
    private static string? WhenPayer(string? letter)
    {
        string normalized = VatLetterRules.Normalize(letter);
        if (normalized != "A" && normalized != "D" && normalized != "E")
        {
            return null;
        }

        return VatLetterRules.Normalize(letter);
    }

    /// <summary>
    /// The null goes to the nullable barcodes parameter, which the overload below replaces with an
    /// empty array.
    /// </summary>
    private ArticleDto ToDto(Article x) =>
        ToDto(x, null!);

    private ArticleDto ToDto(Article x, IReadOnlyList<string>? barcodes)
    {
        // PromoActive is worked out from the clock's local time when the DTO is built, so it
        // reflects that moment rather than a stored value.
        return new ArticleDto(x.Id, x.BusinessId, x.Sku, x.Name, x.UnitPriceMinor, x.VatLetter, x.UnitCode, x.CategoryCode, x.IsActive, x.CreatedAt, x.PromoEnabled, x.PromoPriceMinor, x.PromoStartsOn, x.PromoEndsOn, x.PromoDailyFrom, x.PromoDailyTo, x.PromoWeekdays, ArticlePromo.IsActive(x, _clock.LocalNow), x.VatLetterPending, barcodes ?? Array.Empty<string>(), x.Code, x.VatLetterWhenPayer, x.Barcode);
    }
}
