/*
 * Wires the catalog extras into the host: AddCatalogFeatures registers their services as scoped,
 * and MapCatalogFeatures adds their routes. The field routes pass each request to
 * ArticleFieldService or ArticleFieldSync and turn the result into an HTTP answer. A null result
 * becomes 404. A thrown InvalidOperationException (sync) or ArgumentException (setting values)
 * becomes 400 with the exception's message. Reading needs an operator, pulling the catalogue needs
 * an admin, and writing values needs the "articles" screen.
 */
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Catalog.ArticleHistory;
using TelvoBex.Features.Catalog.Barcodes;
using TelvoBex.Features.Catalog.Fields;

namespace TelvoBex.Features.Catalog;

/// <summary>
/// The catalog extras beside the core catalog routes: extra barcodes, article history and the
/// cloud-defined article fields.
/// </summary>
public static class CatalogFeatures
{
    public static IServiceCollection AddCatalogFeatures(this IServiceCollection services)
    {
        services.AddScoped<ArticleBarcodeService>();
        services.AddScoped<ArticleHistoryService>();
        services.AddScoped<ArticleFieldService>();
        services.AddScoped<ArticleFieldSync>();
        return services;
    }

    public static IEndpointRouteBuilder MapCatalogFeatures(this IEndpointRouteBuilder app)
    {
        app.MapArticleBarcodeEndpoints();
        app.MapArticleHistoryEndpoints();
        app.MapArticleFieldEndpoints();
        return app;
    }

    /// <summary>
    /// The field catalogue (read by any operator, pulled from the cloud by the admin) and the
    /// field values of one article (written with the "articles" screen).
    /// </summary>
    static void MapArticleFieldEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/catalog/fields", async (ArticleFieldService fields, CancellationToken ct) =>
                Results.Ok(await fields.GetDefinitionsAsync(ct)))
            .WithName("ArticleFields")
            .WithTags("Catalog")
            .RequireOperator();

        app.MapPost("/api/catalog/fields/sync", async (ArticleFieldSync sync, ArticleFieldService fields, CancellationToken ct) =>
            {
                try
                {
                    // The pull runs first and the catalogue is read afterwards, so the response
                    // carries the definitions as they stand after the pull, next to the count the
                    // pull returned.
                    var updated = await sync.PullAsync(ct);
                    return Results.Ok(new { updated, catalog = await fields.GetDefinitionsAsync(ct) });
                }
                catch (InvalidOperationException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
            })
            .WithName("SyncArticleFields")
            .WithTags("Catalog")
            .RequireAdmin();

        // The guid route constraint means a malformed id does not match this route, so it never
        // reaches the handler.
        app.MapGet("/api/catalog/articles/{id:guid}/fields",
                async (Guid id, ArticleFieldService fields, CancellationToken ct) =>
                    await fields.GetValuesAsync(id, ct) is { } values ? Results.Ok(values) : Results.NotFound())
            .WithName("ArticleFieldValues")
            .WithTags("Catalog")
            .RequireOperator();

        app.MapPut("/api/catalog/articles/{id:guid}/fields",
                async (Guid id, SetArticleFieldValuesRequest body, HttpContext http, ArticleFieldService fields, CancellationToken ct) =>
                {
                    try
                    {
                        // The operator id is null when the request has no current session; it is
                        // passed on as it is.
                        var values = await fields.SetValuesAsync(id, body.Values, http.CurrentSession()?.Operator.Id, ct);
                        // A null result from SetValuesAsync is answered with 404, as in the GET
                        // route above.
                        return values is null ? Results.NotFound() : Results.Ok(values);
                    }
                    catch (ArgumentException ex)
                    {
                        return Results.BadRequest(new { error = ex.Message });
                    }
                })
            .WithName("SetArticleFieldValues")
            .WithTags("Catalog")
            .RequireScreen("articles");
    }
}
