using TelvoBex.Atk;

namespace TelvoBex.Endpoints;

/// <summary>
/// Development-only ATK tools: forcing the agent offline so the outbox, outage and status paths can be
/// exercised without taking the ATK server down. Mapped only when the environment is Development.
/// </summary>
public static class AtkDevEndpoints
{
    public static WebApplication MapAtkDevEndpoints(WebApplication app)
    {
        var group = app.MapGroup("/api/dev/atk").WithTags("Dev");

        group.MapGet("/offline", (AtkRuntimeState runtime) =>
                Results.Ok(new { forceOffline = runtime.ForceOffline }))
            .WithName("DevAtkOfflineStatus");

        // Enabled true forces offline mode; false clears the override.
        group.MapPost("/offline", (ForceOfflineRequest body, AtkRuntimeState runtime) =>
            {
                runtime.ForceOffline = body.Enabled;
                return Results.Ok(new { forceOffline = runtime.ForceOffline });
            })
            .WithName("DevAtkForceOffline");

        return app;
    }
}
