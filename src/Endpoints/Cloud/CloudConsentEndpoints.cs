/*
 * Exposes admin-wrapped GET and PUT /api/cloud/consent endpoints that read and set cloud consent
 * through ICloudConsentService; the read is synchronous, the write asynchronous.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using TelvoBex.Application.Cloud;
using TelvoBex.Endpoints.Security;

namespace TelvoBex.Endpoints.Cloud;

public static class CloudConsentEndpoints
{
    public static RouteGroupBuilder MapCloudConsentEndpoints(this IEndpointRouteBuilder app)
    {
        RouteGroupBuilder group = app.MapGroup("/api/cloud")
            .WithTags("Cloud");

        EndpointAccess.RequireAdmin(group
            .MapGet("/consent", (ICloudConsentService consent) => Results.Ok(consent.GetStatus()))
            .WithName("GetCloudConsent"));

        EndpointAccess.RequireAdmin(group
            .MapPut("/consent", async (SetCloudConsentRequest body, ICloudConsentService consent, CancellationToken ct) =>
            {
                try
                {
                    // Only the Granted flag from the body reaches the service; the service's
                    // result is echoed back.
                    return Results.Ok(await consent.SetAsync(body.Granted, ct));
                }
                catch (InvalidOperationException ex)
                {
                    // A refused consent change becomes 409 with an `error` message, written
                    // through Results.Json with an explicit status code.
                    return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status409Conflict);
                }
            })
            .WithName("SetCloudConsent"));

        return group;
    }
}
