/*
 * Registers three HTTP routes over the article barcode service: reading an article's extra
 * barcodes, replacing them, and finding an article from a scanned code. Each handler passes the
 * work to ArticleBarcodeService and turns its null result into 404. The write route also turns a
 * barcode clash into 409 and an invalid barcode list into 400. Reading and lookup need only an
 * operator, while writing needs the "articles" screen.
 */
using TelvoBex.Application.Catalog;
using TelvoBex.Domain.Entities;
using TelvoBex.Endpoints.Security;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace TelvoBex.Features.Catalog.Barcodes;

/// <summary>Barkodet e artikullit: lexim, shkrim dhe gjetje e artikullit nga barkodi.</summary>
public static class ArticleBarcodeEndpoints
{
    public static IEndpointRouteBuilder MapArticleBarcodeEndpoints(this IEndpointRouteBuilder app)
    {
        // LEXIM – çdo operator
        app.MapGet("/api/catalog/articles/{id:guid}/barcodes",
                async (Guid id, ArticleBarcodeService barcodes, CancellationToken ct) =>
                {
                    var list = await barcodes.GetAsync(id, ct);
                    return list is null ? Results.NotFound() : Results.Ok(list);
                })
           .WithName("ArticleBarcodes")
           .WithTags("Catalog")
           .RequireOperator();

        // SHKRIM – vetëm me ekranin “articles”
        app.MapPut("/api/catalog/articles/{id:guid}/barcodes",
                async (Guid id, SetArticleBarcodesRequest body, HttpContext http,
                       ArticleBarcodeService barcodes, CancellationToken ct) =>
                {
                    try
                    {
                        // The whole list is replaced, so an empty or missing list clears every
                        // extra barcode; a missing session passes a null operator id on to the
                        // audit entry.
                        var updated = await barcodes.SetAsync(id, body.Barcodes,
                            http.CurrentSession()?.Operator.Id, ct);
                        return updated is null ? Results.NotFound() : Results.Ok(updated);
                    }
                    catch (DuplicateBarcodeException conflict)
                    {
                        // The 409 body names the article that already holds the code, so the
                        // client can show where the clash is.
                        var detail = new { duplicate = conflict.Message, code = conflict.Code,
                                           articleId = conflict.ArticleId, articleName = conflict.ArticleName };
                        return Results.Conflict(detail);
                    }
                    catch (ArgumentException invalid)
                    {
                        return Results.BadRequest(new { error = invalid.Message });
                    }
                })
           .WithName("SetArticleBarcodes")
           .WithTags("Catalog")
           .RequireScreen("articles");

        // GJETJE e artikullit nga barkodi i skanuar: kodi i normalizuar, barkodi kryesor,
        // barkodet shtesë, binjaku UPC/EAN, pastaj SKU.
        app.MapGet("/api/catalog/barcodes/{code}",
                async (string code, ArticleBarcodeService barcodes, ICatalogService catalog,
                       CancellationToken ct) =>
                {
                    // Tries, in order, the normalized article code, the main barcode, the extra
                    // barcodes, the UPC/EAN twin and then the SKU; a 12-digit scan such as
                    // 012345678905 is retried as 0012345678905.
                    var article = await barcodes.FindAsync(code, ct);
                    return article is null ? Results.NotFound() : Results.Ok(await catalog.GetArticleAsync(article.Id, ct));
                })
           .WithName("FindArticleByBarcode")
           .WithTags("Catalog")
           .RequireOperator();

        return app;
    }
}
