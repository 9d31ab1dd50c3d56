using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace TelvoBex.Features.Modules;

public sealed record ModuleRule(string Module);

public static class ModuleAccess
{
    /// <summary>Marks the group with its module and guards every route in it: when the module is off under the
    /// licence, the call 404s with <c>module_off</c> and the handler never runs.</summary>
    public static RouteGroupBuilder RequireModule(this RouteGroupBuilder group, string module)
    {
        // Fails at startup for a key missing from ModuleCatalog, so a typo cannot leave a route
        // group guarded by a module that can never turn on.
        if (ModuleCatalog.Find(module) is null)
        {
            throw new ArgumentException($"Unknown module '{module}'.", nameof(module));
        }

        return group.WithMetadata(new ModuleRule(module)).AddEndpointFilter(async (ctx, next) =>
        {
            // ModuleState is scoped, so it is resolved per request from the request's services
            // rather than captured when the group is built.
            var state = ctx.HttpContext.RequestServices.GetRequiredService<ModuleState>();
            if (await state.IsOnAsync(module, ctx.HttpContext.RequestAborted))
            {
                return await next(ctx);
            }

            // A 404 rather than 403 makes a switched-off module's routes look absent; the code
            // field lets clients tell this apart from a plain missing route.
            return Results.Json(new
            {
                error = "Ky modul nuk është në licencën e kësaj arke.",
                code = "module_off",
                module,
            }, statusCode: StatusCodes.Status404NotFound);
        });
    }
}
