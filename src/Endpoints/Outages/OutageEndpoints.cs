/*
 * Exposes one read-only GET under /api/outages that returns the technical outage service's list as
 * 200 OK, guarded by RequireOperator.
 */
using TelvoBex.Application.Outages;
using TelvoBex.Endpoints.Security;

namespace TelvoBex.Endpoints.Outages;

public static class OutageEndpoints
{
    public static RouteGroupBuilder MapOutageEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/outages").WithTags("Technical outage");
        group.MapGet("", async (ITechnicalOutageService outages, CancellationToken ct) =>
            Results.Ok(await outages.ListAsync(ct))).WithName("ListTechnicalOutages").RequireOperator();
        return group;
    }
}
