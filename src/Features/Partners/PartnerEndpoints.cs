/*
 * Maps the /api/partners HTTP routes onto PartnerService: a filtered list, a get by id, a create
 * and an update. The whole group requires the partners module. Reads require an operator, while
 * writes require the partners screen and run through Guarded, which turns known service exceptions
 * into 409 or 400 responses.
 */
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;

namespace TelvoBex.Features.Partners;

public static class PartnerEndpoints
{
    public static IEndpointRouteBuilder MapPartnerEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/partners")
            .WithTags("Partners")
            .RequireModule("partners");

        // All query-string filters are optional, and an omitted activeOnly is passed to the
        // service as false.
        group.MapGet("", async (string? q, string? role, string? kind, bool? activeOnly,
                PartnerService partners, CancellationToken ct) =>
            Results.Ok(await partners.ListAsync(q, role, kind, activeOnly ?? false, ct)))
            .WithName("ListPartners")
            .RequireOperator();

        // Because of the guid route constraint, an id segment that is not a GUID does not match
        // this route at all.
        group.MapGet("/{id:guid}", async (Guid id, PartnerService partners, CancellationToken ct) =>
        {
            var p = await partners.GetAsync(id, ct);
            return p is null ? Results.NotFound() : Results.Ok(p);
        })
            .WithName("GetPartner")
            .RequireOperator();

        group.MapPost("", async (UpsertPartnerRequest body, HttpContext http,
                PartnerService partners, CancellationToken ct) =>
                await Guarded(async () =>
                {
                    // The current operator id is read from the HTTP context and passed to the
                    // service with the body.
                    var p = await partners.CreateAsync(body, http.CurrentOperatorId(), ct);
                    // Replies 201 with a Location built from the created partner's Id.
                    return Results.Created($"/api/partners/{p.Id}", p);
                }))
            .WithName("CreatePartner")
            .RequireScreen("partners");

        group.MapPut("/{id:guid}", async (Guid id, UpsertPartnerRequest body, HttpContext http,
                PartnerService partners, CancellationToken ct) =>
                await Guarded(async () =>
                {
                    var p = await partners.UpdateAsync(id, body, http.CurrentOperatorId(), ct);
                    // A null result from UpdateAsync is answered with 404.
                    return p is null ? Results.NotFound() : Results.Ok(p);
                }))
            .WithName("UpdatePartner")
            .RequireScreen("partners");

        return app;
    }

    /// <summary>
    /// DuplicatePartnerException becomes 409 with its message and the existing partner's id, and
    /// any ArgumentException becomes 400 with its message. Other exceptions propagate unchanged.
    /// </summary>
    private static async Task<IResult> Guarded(Func<Task<IResult>> action)
    {
        try
        {
            return await action();
        }
        catch (DuplicatePartnerException ex)
        {
            return Results.Conflict(new { error = ex.Message, existingId = ex.ExistingId });
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
    }
}
