/*
 * Maps the catalog HTTP API under /api/catalog, covering the VAT-registration letter review,
 * reference data (VAT rates, units, categories), articles, bulk article import and an on-demand
 * cloud sync. Each route builder is passed through EndpointAccess wrappers that attach its access
 * rules, and the two list reads are also wrapped by ETagResponses.WithETag. Handlers take their
 * application service from dependency injection and delegate straight to it. Write handlers turn
 * ArgumentException into 400 and InvalidOperationException into 409, except the sync route, which
 * turns InvalidOperationException into 400. The group is returned so the caller can attach further
 * conventions.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using TelvoBex.Application.Catalog;
using TelvoBex.Application.Cloud;
using TelvoBex.Application.Setup;
using TelvoBex.Endpoints.Http;
using TelvoBex.Endpoints.Security;

namespace TelvoBex.Endpoints.Catalog;

public static class CatalogEndpoints
{
    public static RouteGroupBuilder MapCatalogEndpoints(this IEndpointRouteBuilder app)
    {
        RouteGroupBuilder group = app.MapGroup("/api/catalog")
            .WithTags("Catalog");

        // VAT-registration letter review + import — admin only
        EndpointAccess.RequireAdminWhenReady(group
            .MapGet("/vat-review", async (
                IVatRegistrationService vat,
                CancellationToken ct) =>
            {
                return Results.Ok(await vat.GetReviewAsync(ct));
            })
            .WithName("VatLetterReview"));

        EndpointAccess.RequireAdminWhenReady(group
            .MapPost("/vat-review", async (
                VatReviewRequest body,
                HttpContext http,
                IVatRegistrationService vat,
                CancellationToken ct) =>
            {
                try
                {
                    // The `with` expression replaces any OperatorId sent in the request body with
                    // the one derived from the current HTTP context, so the client cannot choose
                    // which operator the review is recorded under.
                    return Results.Ok(await vat.ApplyReviewAsync(
                        body with { OperatorId = EndpointAccess.CurrentOperatorId(http) }, ct));
                }
                catch (ArgumentException ex)
                {
                    // Validation failures from the service become 400 with the exception message
                    // as `error`; state conflicts below become 409 with the same shape.
                    return Results.BadRequest(new { error = ex.Message });
                }
                catch (InvalidOperationException ex)
                {
                    return Results.Conflict(new { error = ex.Message });
                }
            })
            .WithName("VatLetterReviewApply"));

        // Any operator reads the reference data; creating units and
        // categories below is admin only
        ETagResponses.WithETag(EndpointAccess.RequireOperatorWhenReady(group
            .MapGet("/reference", async (
                bool? activeOnly, ICatalogService catalog, CancellationToken ct) =>
            {
                // A missing activeOnly query value defaults to true, so a bare request returns
                // only active entries and callers must send activeOnly=false to see inactive ones;
                // the three list routes below follow the same rule.
                return Results.Ok(await catalog.GetReferenceAsync(activeOnly ?? true, ct));
            })
            .WithName("CatalogReference")));

        EndpointAccess.RequireOperatorWhenReady(group
            .MapGet("/vat-rates", async (bool? activeOnly, ICatalogService catalog, CancellationToken ct) =>
            {
                return Results.Ok(await catalog.ListVatRatesAsync(activeOnly ?? true, ct));
            })
            .WithName("ListVatRates"));

        EndpointAccess.RequireOperatorWhenReady(group
            .MapGet("/units", async (bool? activeOnly, ICatalogService catalog, CancellationToken ct) =>
            {
                return Results.Ok(await catalog.ListUnitsAsync(activeOnly ?? true, ct));
            })
            .WithName("ListUnits"));

        EndpointAccess.RequireOperatorWhenReady(group
            .MapGet("/categories", async (bool? activeOnly, ICatalogService catalog, CancellationToken ct) =>
            {
                return Results.Ok(await catalog.ListCategoriesAsync(activeOnly ?? true, ct));
            })
            .WithName("ListCategories"));

        // A new unit is catalog-wide custom data — admin only
        EndpointAccess.RequireAdminWhenReady(group
            .MapPost("/units", async (UpsertUnitRequest body, ICatalogService catalog, CancellationToken ct) =>
            {
                try
                {
                    UnitOfMeasureDto created = await catalog.CreateUnitAsync(body, ct);
                    // The Location header is built from the created unit's Code rather than an id,
                    // so a code containing reserved URL characters is inserted into the path as
                    // is.
                    return Results.Created($"/api/catalog/units/{created.Code}", created);
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
                catch (InvalidOperationException ex)
                {
                    return Results.Conflict(new { error = ex.Message });
                }
            })
            .WithName("CreateUnit"));

        EndpointAccess.RequireAdminWhenReady(group
            .MapPost("/categories", async (UpsertCategoryRequest body, ICatalogService catalog, CancellationToken ct) =>
            {
                try
                {
                    CategoryDto created = await catalog.CreateCategoryAsync(body, ct);
                    // As with units, the Location path is keyed by the category Code returned by
                    // the service.
                    return Results.Created($"/api/catalog/categories/{created.Code}", created);
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
                catch (InvalidOperationException ex)
                {
                    return Results.Conflict(new { error = ex.Message });
                }
            })
            .WithName("CreateCategory"));

        // Read-only, optionally filtered by business and search text;
        // editing is permission-guarded below.
        ETagResponses.WithETag(EndpointAccess.RequireOperatorWhenReady(group
            .MapGet("/articles", async (
                Guid? businessId,
                string? q,
                bool? activeOnly,
                ICatalogService catalog,
                CancellationToken ct) =>
            {
                // businessId and q are passed through unchanged when absent (null), leaving the
                // service to decide that null means no filter on that field.
                return Results.Ok(await catalog.ListArticlesAsync(businessId, q, activeOnly ?? true, ct));
            })
            .WithName("ListArticles")));

        EndpointAccess.RequireOperatorWhenReady(group
            .MapGet("/articles/{id:guid}", async (Guid id, ICatalogService catalog, CancellationToken ct) =>
            {
                ArticleDto? article = await catalog.GetArticleAsync(id, ct);
                // A null result from the service is the only not-found signal here and becomes a
                // 404 with no body.
                return article is not null ? Results.Ok(article) : Results.NotFound();
            })
            .WithName("GetArticle"));

        // The inner wrapper attaches the "articles" screen requirement and the outer one the fixed
        // "article.create" permission; both apply to the same endpoint builder.
        EndpointAccess.RequirePermission(EndpointAccess.RequireScreenWhenReady(group
            .MapPost("/articles", async (UpsertArticleRequest body, ICatalogService catalog, CancellationToken ct) =>
            {
                try
                {
                    // enforceAdminPriceScreen is always true from this endpoint, so any
                    // price-screen check inside the service runs for every HTTP create.
                    ArticleDto created = await catalog.CreateArticleAsync(body, ct, enforceAdminPriceScreen: true);
                    return Results.Created($"/api/catalog/articles/{created.Id}", created);
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
                catch (InvalidOperationException ex)
                {
                    return Results.Conflict(new { error = ex.Message });
                }
            })
            .WithName("CreateArticle"), "articles"),
            "article.create");

        // Bulk import — admin only.
        EndpointAccess.RequirePermission(EndpointAccess.RequireAdminWhenReady(group
            .MapPost("/articles/import", async (
                    ArticleImportRequest body,
                    IArticleImportService import,
                    CancellationToken ct) =>
            {
                try
                {
                    // The import service's result is returned as a 200 body; validation and
                    // conflict errors use the same 400/409 mapping as single-article writes.
                    return Results.Ok(await import.ImportAsync(body, ct));
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
                catch (InvalidOperationException ex)
                {
                    return Results.Conflict(new { error = ex.Message });
                }
            })
            .WithName("ImportArticles")),
            "article.import");

        // Edit an existing article; the permissions required depend on
        // what the update changes.
        EndpointAccess.RequirePermissionWhen(EndpointAccess.RequireScreenWhenReady(group
            .MapPut("/articles/{id:guid}", async (
                Guid id,
                UpsertArticleRequest body,
                ICatalogService catalog,
                CancellationToken ct) =>
            {
                try
                {
                    // Update uses the same enforceAdminPriceScreen flag as create, and a null
                    // result means the id did not match an article.
                    ArticleDto? updated = await catalog.UpdateArticleAsync(
                        id, body, ct, enforceAdminPriceScreen: true);
                    return updated is not null ? Results.Ok(updated) : Results.NotFound();
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
                catch (InvalidOperationException ex)
                {
                    return Results.Conflict(new { error = ex.Message });
                }
            })
            .WithName("UpdateArticle"), "articles"),
            async (ctx) =>
            {
                // The permission resolver reads the handler's bound arguments by type: the first
                // Guid is the route id, and FirstOrDefault yields Guid.Empty if none is present.
                var id = ctx.Arguments.OfType<Guid>().FirstOrDefault();
                var body = ctx.Arguments.OfType<UpsertArticleRequest>().FirstOrDefault();
                // With no bound body there is nothing to compare, so no extra permission is
                // demanded and the request is left to the handler.
                if (body is null)
                {
                    return Array.Empty<string>();
                }
                // The service is resolved from RequestServices because this callback runs in the
                // endpoint filter context rather than through handler parameter binding;
                // RequestAborted ties the lookup to the client connection. The article is
                // therefore read once here and again during the update.
                ArticleDto? existing = await ctx.HttpContext.RequestServices
                    .GetRequiredService<ICatalogService>()
                    .GetArticleAsync(id, ctx.HttpContext.RequestAborted);
                if (existing is null)
                {
                    // For an unknown id no extra permission is demanded, so the handler is reached
                    // and answers 404.
                    return Array.Empty<string>();
                }
                // ForUpdate compares the stored article with the incoming body and returns the
                // permission names the change requires.
                return TelvoBex.Application.Permissions.ArticlePermissions.ForUpdate(existing, body);
            },
            "article.price",
            "article.delete",
            "article.edit");

        // Pull the current portal-catalog snapshot into the local
        // catalog on demand.
        EndpointAccess.RequireAdminWhenReady(group
            .MapPost("/sync", async (ICloudCatalogSyncService cloudCatalog, CancellationToken ct) =>
            {
                try
                {
                    // Unlike the other write routes, ArgumentException is not caught here and
                    // InvalidOperationException maps to 400 rather than 409.
                    return Results.Ok(await cloudCatalog.SyncAsync(ct));
                }
                catch (InvalidOperationException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
            })
            .WithName("SyncCatalogWithCloud"));

        // Returning the group lets the caller add group-wide metadata after all routes are mapped.
        return group;
    }
}
