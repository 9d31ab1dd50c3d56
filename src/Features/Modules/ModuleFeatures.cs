/*
 * Registers the services the module feature needs and maps two operator-only endpoints that report
 * module state. One FileModuleGrantStore singleton serves both grant interfaces, while ModuleState
 * is created per request scope.
 */
using Microsoft.AspNetCore.Routing;
using TelvoBex.Application.Licensing;
using TelvoBex.Endpoints.Http;
using TelvoBex.Endpoints.Security;

namespace TelvoBex.Features.Modules;

public static class ModuleFeatures
{
    public static IServiceCollection AddModuleFeatures(this IServiceCollection services)
    {
        services.AddSingleton(ModuleGrantVerifier.Cloud());
        services.AddSingleton<FileModuleGrantStore>();
        // Both interfaces resolve through the concrete singleton, so reads and writes share one
        // store instance.
        services.AddSingleton<IModuleGrantSource>(sp => sp.GetRequiredService<FileModuleGrantStore>());
        services.AddSingleton<IModuleGrantStore>(sp => sp.GetRequiredService<FileModuleGrantStore>());
        services.AddScoped<ModuleState>();
        return services;
    }

    public static IEndpointRouteBuilder MapModuleFeatures(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/modules", async (ModuleState modules, CancellationToken ct) =>
                Results.Ok(await modules.GetAsync(ct)))
            .WithTags("Modules")
            .WithName("GetModules")
            .RequireOperator()
            .WithETag();

        // Forces an immediate licence refresh first, so the state returned reflects any newly
        // fetched grant rather than the cached one.
        app.MapPost("/api/modules/refresh", async (ILicenseService license, ModuleState modules, CancellationToken ct) =>
            {
                await license.RefreshAsync(ct, now: true);
                return Results.Ok(await modules.GetAsync(ct));
            })
            .WithTags("Modules")
            .WithName("RefreshModules")
            .RequireOperator();

        return app;
    }
}
