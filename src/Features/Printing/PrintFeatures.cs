/*
 * Hooks printing into the app: AddPrintFeatures registers its services and MapPrintFeatures adds
 * its HTTP routes.
 */
#nullable enable
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Printing;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Printing;

/// <summary>
/// Agent wiring for printing: DI registration and endpoint mapping.
/// </summary>
public static class PrintFeatures
{
    public static IServiceCollection AddPrintFeatures(this IServiceCollection services)
    {
        // Both are scoped, so each request gets its own PrintService and transport, and the
        // endpoint handlers resolve PrintService from the container.
        services.AddScoped<IPrintTransport, PrintTransport>();
        services.AddScoped<PrintService>();
        return services;
    }

    public static IEndpointRouteBuilder MapPrintFeatures(this IEndpointRouteBuilder app)
    {
        app.MapPrintEndpoints();
        return app;
    }
}
