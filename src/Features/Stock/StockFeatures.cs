namespace TelvoBex.Features.Stock;

/// <summary>
/// Registers and maps the stock module: stock on hand, movements, counts, waste and lots,
/// recipes, stock links, the sale-without-stock rule and the booking of coupons into stock.
/// </summary>
public static class StockFeatures
{
    public static IServiceCollection AddStockFeatures(this IServiceCollection services)
    {
        services.AddScoped<StockFromCoupons>();
        services.AddScoped<StockService>();
        services.AddScoped<StockLinkService>();
        services.AddScoped<StockRecipeService>();
        services.AddScoped<StockSaleRuleService>();
        // The same instance checks the sale and logs an override once the coupon is issued.
        services.AddScoped<TelvoBex.Application.Coupons.ISaleCheck>(sp => sp.GetRequiredService<StockSaleRuleService>());
        services.AddHostedService<StockFromCouponsHostedService>();
        return services;
    }

    public static IEndpointRouteBuilder MapStockFeatures(this IEndpointRouteBuilder app)
    {
        app.MapStockEndpoints();
        app.MapStockLinkEndpoints();
        app.MapStockRecipeEndpoints();
        app.MapStockSaleRuleEndpoints();
        return app;
    }
}
