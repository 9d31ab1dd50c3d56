/*
 * Registers the partner services and maps both partner endpoint sets, so a host enables the
 * feature with one call of each.
 */
namespace TelvoBex.Features.Partners;

/// <summary>Self-contained partner/contragent feature — service + HTTP endpoints + DI.</summary>
public static class PartnerFeatures
{
    public static IServiceCollection AddPartnerFeatures(this IServiceCollection services)
    {
        // Both services are scoped, so each request gets its own instance.
        services.AddScoped<PartnerService>();
        services.AddScoped<PartnerRegistryService>();
        return services;
    }

    public static IEndpointRouteBuilder MapPartnerFeatures(this IEndpointRouteBuilder app)
    {
        app.MapPartnerEndpoints();
        app.MapPartnerRegistryEndpoints();
        return app;
    }
}
