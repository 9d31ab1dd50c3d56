using TelvoBex.Cloud;
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;

namespace TelvoBex.Features.Partners;

/// <summary>Look-up in, and contribution to, the cloud business registry, beside the partner routes.</summary>
public static class PartnerRegistryEndpoints
{
    public static IEndpointRouteBuilder MapPartnerRegistryEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/partners/registry")
            .WithTags("Partners")
            .RequireModule("partners");

        // 204 when the directory does not have the business (or is not reached): the till then
        // goes to ARBK itself.
        group.MapGet("/{nui}", async (string nui, PartnerRegistryService registry, CancellationToken ct) =>
            {
                try
                {
                    var found = await registry.FindAsync(nui, ct);
                    return found is null ? Results.NoContent() : Results.Ok(found);
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
            })
            .WithName("FindRegistryBusiness")
            .RequireOperator();

        // The service lets cloud failures through; here they become 502 so the page can say so.
        group.MapPost("", async (ContributeRegistryRequest body, PartnerRegistryService registry, CancellationToken ct) =>
            {
                try
                {
                    return Results.Ok(new { accepted = await registry.ContributeAsync(body, ct) });
                }
                catch (Exception ex) when (ex is HttpRequestException or CloudApiException
                    || (ex is TaskCanceledException && !ct.IsCancellationRequested))
                {
                    return Results.Json(new { error = "Regjistri qendror nuk u arrit: " + ex.Message }, statusCode: StatusCodes.Status502BadGateway);
                }
            })
            .WithName("ContributeRegistryBusiness")
            .RequireScreen("partners");

        return app;
    }
}
