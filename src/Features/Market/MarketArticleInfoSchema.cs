namespace TelvoBex.Features.Market;

/// <summary>
/// Optional price-marking facts on the 06/ article card — the cord-printer reports.
/// Additive and nullable; the end-of-day export tag SEET (06/90) is NOT here: it is
/// stamped at export time, never stored from the article half.
/// </summary>
public static class MarketArticleInfoSchema
{
    /// <summary>
    /// IF NOT EXISTS lets this run on every start; the net quantity is an integer in thousandths of
    /// NetUnit, so 1500 means 1.5.
    /// </summary>
    public const string Create = """
CREATE TABLE IF NOT EXISTS "MarketArticleInfo" (
    "ArticleId" TEXT NOT NULL CONSTRAINT "PK_MarketArticleInfo" PRIMARY KEY,
    "NetQuantityMilli" INTEGER NULL,
    "NetUnit" TEXT NULL,
    "Brand" TEXT NULL,
    "UpdatedAt" TEXT NOT NULL
)
""";
}
