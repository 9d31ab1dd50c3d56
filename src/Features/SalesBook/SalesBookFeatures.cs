using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Routing;

namespace TelvoBex.Features.SalesBook;

/// <summary>Regjistrimi i shërbimit dhe hartimi i rrugëve të Regjistrit të Shitjeve.</summary>
public static class SalesBookFeatures
{
    /// <summary>
    /// Scoped, so each request gets its own service alongside the scoped database context it
    /// depends on.
    /// </summary>
    public static IServiceCollection AddSalesBookFeatures(this IServiceCollection services)
    {
        services.AddScoped<SalesBookService>();
        return services;
    }

    /// <summary>
    /// Only delegates to MapSalesBookEndpoints, keeping registration and routing as a pair for
    /// startup.
    /// </summary>
    public static IEndpointRouteBuilder MapSalesBookFeatures(this IEndpointRouteBuilder app)
    {
        app.MapSalesBookEndpoints();
        return app;
    }
}
