using Microsoft.Extensions.DependencyInjection.Extensions;

namespace TelvoBex.Features.PurchaseBook;

/// <summary>
/// Self-registration for the input book.
/// </summary>
public static class PurchaseBookFeatures
{
    /// <summary>Adds the input-book service to the container.</summary>
    public static IServiceCollection AddPurchaseBookFeatures(this IServiceCollection services)
    {
        // Scoped, so each request gets its own service instance, which matches the scoped lifetime
        // of the EF context.
        services.AddScoped<PurchaseBookService>();
        return services;
    }

    /// <summary>Maps the input-book endpoints into the pipeline.</summary>
    public static IEndpointRouteBuilder MapPurchaseBookFeatures(this IEndpointRouteBuilder app)
    {
        app.MapPurchaseBookEndpoints();
        return app;
    }
}
