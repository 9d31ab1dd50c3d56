/*
 * Registers an operator-only GET route that returns one article's change history from
 * ArticleHistoryService, answering 404 when the service finds no such article.
 */
using TelvoBex.Endpoints.Security;

namespace TelvoBex.Features.Catalog.ArticleHistory;

/// <summary>
/// Operator-audience read of one article's history — every recorded change made to it.
/// </summary>
public static class ArticleHistoryEndpoints
{
    public static IEndpointRouteBuilder MapArticleHistoryEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/catalog/articles/{id:guid}/history",
                async (Guid id, int? limit, ArticleHistoryService history, CancellationToken ct) =>
                {
                    // The service clamps limit into 1 to 1000 (default 200), so limit=0 returns at
                    // most one entry.
                    var entries = await history.GetAsync(id, limit, ct);
                    return entries is null ? Results.NotFound() : Results.Ok(entries);
                })
            .WithTags("Catalog")
            .WithName("ArticleHistory")
            .RequireOperator();

        return app;
    }
}
