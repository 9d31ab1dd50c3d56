namespace TelvoBex.Features.Market;

/// <summary>
/// Neto (1 kg, 125 g, 1 l) + marka.
/// </summary>
public sealed record MarketArticleInfoDto(
    Guid ArticleId,
    decimal? NetQuantity,
    string? NetUnit,
    string? Brand);

/// <summary>
/// A null quantity or brand clears that value on save.
/// </summary>
public sealed record SetMarketArticleInfoRequest(
    decimal? NetQuantity, string? NetUnit, string? Brand);
