/*
 * Maps two outbox routes under /api/outbox: one reads status and one POST triggers an immediate
 * flush. Each returns the service's result as 200 OK.
 */
using TelvoBex.Application.Outbox;
using TelvoBex.Endpoints.Security;

namespace TelvoBex.Endpoints.Outbox;

/// <summary>
/// Radha e dorëzimit (outbox): gjendja dhe dërgimi i menjëhershëm i rreshtave në pritje.
/// </summary>
public static class OutboxEndpoints
{
    public static RouteGroupBuilder MapOutboxEndpoints(this IEndpointRouteBuilder app)
    {
        // Authorization is attached once to the group, so both routes inherit RequireOperator and
        // ForbidAtk, and any route added to this group gets them too.
        var group = app.MapGroup("/api/outbox").WithTags("Outbox").RequireOperator().ForbidAtk();

        group.MapGet("/status", async (IOutboxService outbox, CancellationToken ct) =>
            Results.Ok(await outbox.GetStatusAsync(ct)))
            .WithName("OutboxStatus");

        group.MapPost("/flush", async (IOutboxService outbox, CancellationToken ct) =>
            Results.Ok(await outbox.FlushAsync(ct)))
            .WithName("OutboxFlush");

        return group;
    }
}
