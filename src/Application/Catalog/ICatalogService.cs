namespace TelvoBex.Application.Catalog;

/// <summary>
/// Reference data, units, categories and articles for the catalog.
/// </summary>
public interface ICatalogService
{
    /// <summary>v13 §1.11 reference set: vat-rates + uom + categories in one parallel call — the article form never starts empty.</summary>
    Task<CatalogReferenceDto> GetReferenceAsync(bool activeOnly = true, CancellationToken ct = default);

    /// <summary>
    /// With activeOnly true, inactive rates are left out of the list.
    /// </summary>
    Task<IReadOnlyList<VatRateDto>> ListVatRatesAsync(bool activeOnly = true, CancellationToken ct = default);

    Task<IReadOnlyList<UnitOfMeasureDto>> ListUnitsAsync(bool activeOnly = true, CancellationToken ct = default);

    Task<IReadOnlyList<CategoryDto>> ListCategoriesAsync(bool activeOnly = true, CancellationToken ct = default);

    /// <summary>v13 §3.2 short-form — a key built on an unusable name is how coins ended up unputtable (Principle #5).</summary>
    Task<UnitOfMeasureDto> CreateUnitAsync(UpsertUnitRequest request, CancellationToken ct = default);

    Task<CategoryDto> CreateCategoryAsync(UpsertCategoryRequest request, CancellationToken ct = default);

    /// <summary>
    /// A null businessId or a null q leaves that filter off; a null activeOnly returns articles in
    /// any state.
    /// </summary>
    Task<IReadOnlyList<ArticleDto>> ListArticlesAsync(Guid? businessId = null, string? q = null, bool? activeOnly = true, CancellationToken ct = default);

    Task<ArticleDto> GetArticleAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Set pushToCloud to false when the change must stay local, for example when it was written
    /// from a cloud pull. recordHistory false leaves out the article's audit (history) entry;
    /// enforceAdminPriceScreen makes a price set by the signed-in operator need article.price.
    /// </summary>
    Task<ArticleDto> CreateArticleAsync(UpsertArticleRequest request, CancellationToken ct = default, bool pushToCloud = true, bool recordHistory = true, bool enforceAdminPriceScreen = false);

    /// <summary>
    /// The pushToCloud flag works as on create and decides whether the change is queued for the
    /// cloud.
    /// </summary>
    Task<ArticleDto> UpdateArticleAsync(Guid id, UpsertArticleRequest request, CancellationToken ct = default, bool pushToCloud = true, bool recordHistory = true, bool enforceAdminPriceScreen = false);

    /// <summary>Form-as-you-type validation (v13 §1.9 validate:true) — runs every check create runs, persists nothing.</summary>
    Task ValidateArticleAsync(UpsertArticleRequest request, Guid? excludeArticleId = null, CancellationToken ct = default);
}
