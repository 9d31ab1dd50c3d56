namespace TelvoBex.Features.Market;

/// <summary>
/// One article of a posted purchase invoice whose cost moved: the cost before and now (minor units),
/// the current sales price and, when the cost rose, a suggested price.
/// </summary>
public sealed record PurchasePriceRowDto(
    Guid ArticleId,
    string ArticleName,
    string? Code,
    string Kind,
    long CostBeforeMinor,
    long CostNewMinor,
    decimal ChangePercent,
    long CurrentPriceMinor,
    long? SuggestedPriceMinor,
    decimal? MarginAtBeforePercent,
    decimal? MarginAtNewPercent,
    decimal? MarginNetAtSuggestedPercent,
    bool PromoActive,
    bool PromoBelowCost,
    bool KeptByPriceBook);

/// <summary>The price proposals of one purchase invoice.</summary>
public sealed record PurchasePricesDto(
    Guid InvoiceId,
    string Number,
    string PartnerName,
    string RoundingMode,
    IReadOnlyList<PurchasePriceRowDto> Rows);

/// <summary>The prices the user chose to apply from a purchase invoice.</summary>
public sealed record ApplyPurchasePricesRequest(IReadOnlyList<PurchasePriceLine>? Lines);

/// <summary>A new sales price for one article, in minor units.</summary>
public sealed record PurchasePriceLine(Guid ArticleId, long PriceMinor);
