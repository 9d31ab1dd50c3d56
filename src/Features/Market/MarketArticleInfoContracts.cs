/*
 * Request shape for saving an article's net quantity, unit and brand.
 */
namespace TelvoBex.Features.Market;

public sealed record SetMarketArticleInfoRequest(
    decimal? NetQuantity, string? NetUnit, string? Brand);
