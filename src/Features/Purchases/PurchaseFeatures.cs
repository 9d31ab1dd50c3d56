/*
 * Registers the purchase invoice and purchase order services per request scope and maps both
 * endpoint sets, so the host must call AddPurchaseFeatures for the mapped handlers to resolve.
 */
using Microsoft.Extensions.DependencyInjection;

namespace TelvoBex.Features.Purchases;

/// <summary>შესყიდვების feature-ის კომპოზიცია.</summary>
public static class PurchaseFeatures
{
    public static IServiceCollection AddPurchaseFeatures(this IServiceCollection services)
    {
        services.AddScoped<PurchaseService>();
        services.AddScoped<PurchaseOrderService>();
        return services;
    }

    public static IEndpointRouteBuilder MapPurchaseFeatures(this IEndpointRouteBuilder app)
    {
        app.MapPurchaseEndpoints();
        app.MapPurchaseOrderEndpoints();
        return app;
    }
}
