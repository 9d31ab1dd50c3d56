/*
 * Maps the stock recipe routes under /api/stock/recipes, all gated by the "stock" module: a GET
 * that lists recipes for operators and a PUT that sets one article's recipe through
 * StockRecipeService.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Stock;

/// <summary>Endpoints pentru rețetele de stoc ale articolelor.</summary>
public static class StockRecipeEndpoints
{
    public static IEndpointRouteBuilder MapStockRecipeEndpoints(this IEndpointRouteBuilder app)
    {
        var recipes = app.MapGroup("/api/stock/recipes").WithTags("Stock").RequireModule("stock");

        recipes.MapGet("", async (StockRecipeService recipes, CancellationToken ct) => Results.Ok(await recipes.ListAsync(ct)))
            .WithName("StockRecipes").RequireOperator();
        recipes.MapPut("/{articleId:guid}", async (Guid articleId, SetRecipeRequest body, HttpContext http, StockRecipeService recipes, CancellationToken ct) =>
            {
                // An ArgumentException from SetAsync becomes a 400 carrying its message.
                try
                {
                    var dto = await recipes.SetAsync(articleId, body, http.CurrentSession()?.Operator.Id, ct);
                    // A null result gives 404 only when Lines is non-empty; with null or empty
                    // Lines it returns 200.
                    return dto is null && body.Lines is { Count: > 0 } ? Results.NotFound() : Results.Ok(dto);
                }
                catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
            })
            .WithName("SetStockRecipe").RequireScreen("articles");
        return app;
    }
}
