/*
 * Registers the fast-food services and maps the modifier endpoints under a group that requires the
 * "fastfood" module. OrderService is registered as scoped, and the ICouponFollowUp factory
 * resolves that same instance, so both roles share one object per scope. Write endpoints go
 * through Run, which maps a null result to 404, an ArgumentException to 400 with its message, and
 * any other result to 200.
 */
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;
namespace TelvoBex.Features.FastFood;

public static class FastFoodFeatures
{
    public static IServiceCollection AddFastFoodFeatures(this IServiceCollection services)
    {
        services.AddScoped<ModifierService>();
        // Verificação de venda do cupão "incluído": abate as linhas do pedido no carrinho.
        services.AddScoped<TelvoBex.Application.Coupons.ISaleCheck, IncludedLineCheck>();
        services.AddScoped<OrderService>();
        // A cozinha (OrderService) é também o seguimento da execução de cupões.
        services.AddScoped<TelvoBex.Application.Coupons.ICouponFollowUp>(sp => sp.GetRequiredService<OrderService>());
        return services;
    }

    public static IEndpointRouteBuilder MapFastFoodFeatures(this IEndpointRouteBuilder app)
    {
        var fastfood = app.MapGroup("/api/fastfood").WithTags("FastFood").RequireModule("fastfood");

        // Tipos de complemento — ler exige operador; escrever exige o ecrã de artigos.
        fastfood.MapGet("/modifier-groups", async (ModifierService m, CancellationToken ct) =>
            Results.Ok(await m.ListAsync(ct))).RequireOperator().WithName("ModifierGroups");
        fastfood.MapPost("/modifier-groups",
            (SaveModifierGroupRequest body, HttpContext http, ModifierService m, CancellationToken ct) =>
                Run(async () => await m.SaveAsync(null, body, Op(http), ct))).RequireScreen("articles").WithName("CreateModifierGroup");
        fastfood.MapPut("/modifier-groups/{id:guid}",
            (Guid id, SaveModifierGroupRequest body, HttpContext http, ModifierService m, CancellationToken ct) =>
                Run(async () => await m.SaveAsync(id, body, Op(http), ct))).RequireScreen("articles").WithName("SaveModifierGroup");

        // Associação artigo → tipos de complemento.
        fastfood.MapGet("/article-modifiers", async (ModifierService m, CancellationToken ct) =>
            Results.Ok(await m.ArticleMapAsync(ct))).RequireOperator().WithName("ArticleModifiers");
        fastfood.MapPut("/article-modifiers/{articleId:guid}",
            (Guid articleId, SetArticleModifiersRequest body, HttpContext http, ModifierService m, CancellationToken ct) =>
                Run(async () => await m.SetArticleAsync(articleId, body, Op(http), ct))).RequireScreen("articles").WithName("SetArticleModifiers");

        // Pedidos da cozinha.
        FastFoodOrderEndpoints.MapFastFoodOrderEndpoints(app);
        return app;
    }

    /// <summary>
    /// Gives null when there is no current session, and that null is passed on as the operator id.
    /// </summary>
    internal static Guid? Op(HttpContext http) => http.CurrentSession()?.Operator.Id;

    /// <summary>
    /// Only ArgumentException is caught, so any other exception propagates to the caller.
    /// </summary>
    internal static async Task<IResult> Run<T>(Func<Task<T>> work) where T : class
    {
        try
        {
            var result = await work();
            return result is null ? Results.NotFound() : Results.Ok(result);
        }
        catch (ArgumentException e)
        {
            return Results.BadRequest(new { error = e.Message });
        }
    }
}
