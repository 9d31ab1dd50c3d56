/*
 * Registers the pharmacy service with a per-request lifetime and maps its HTTP endpoints under one
 * route group gated by the pharmacy module. Every endpoint resolves the scoped service, hands the
 * work to it, and turns its result or exception into a response. The article list and substitutes
 * need only an operator, while the article update, prescription save and register each need a
 * named screen.
 */
using Microsoft.AspNetCore.OpenApi;
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;

namespace TelvoBex.Features.Pharmacy;

public static class PharmacyFeatures
{
    public static IServiceCollection AddPharmacyFeatures(this IServiceCollection services)
        => services.AddScoped<PharmacyService>();

    public static IEndpointRouteBuilder MapPharmacyFeatures(this IEndpointRouteBuilder app)
    {
        // The tag and the module requirement set here apply to every route mapped on this group
        // below.
        var group = app.MapGroup("/api/pharmacy").WithTags("Pharmacy").RequireModule("pharmacy");

        group.MapGet("/articles", async (PharmacyService ph, CancellationToken ct) =>
                Results.Ok(await ph.ArticlesAsync(ct)))
            .WithName("PharmacyArticles")
            .RequireOperator();

        group.MapPut("/articles/{articleId:guid}", async (Guid articleId, SetPharmacyArticleRequest body, HttpContext http, PharmacyService ph, CancellationToken ct) =>
            {
                try
                {
                    // When there is no current session, the null-conditional passes a null
                    // operator id to the service instead of throwing.
                    var dto = await ph.SetArticleAsync(articleId, body, http.CurrentSession()?.Operator.Id, ct);
                    // A null result from the service is answered with 404; anything else is
                    // returned as 200 with the DTO.
                    return dto is null ? Results.NotFound() : Results.Ok(dto);
                }
                catch (ArgumentException ex)
                {
                    // Argument errors thrown by the service become a 400 carrying only the
                    // exception message.
                    return Results.BadRequest(new { error = ex.Message });
                }
            })
            .WithName("SetPharmacyArticle")
            .RequireScreen("articles");

        group.MapGet("/substitutes/{articleId:guid}", async (Guid articleId, PharmacyService ph, CancellationToken ct) =>
        {
            var dto = await ph.SubstitutesAsync(articleId, ct);
            return dto is null ? Results.NotFound() : Results.Ok(dto);
        })
            .WithName("PharmacySubstitutes")
            .RequireOperator();

        group.MapPost("/prescriptions", async (SavePrescriptionRequest body, HttpContext http, PharmacyService ph, CancellationToken ct) =>
            {
                try
                {
                    var id = await ph.SavePrescriptionAsync(body, http.CurrentOperatorId(), ct);
                    return Results.Ok(new { id });
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
                catch (InvalidOperationException ex)
                {
                    // InvalidOperationException is kept apart from argument errors and answered
                    // with 409 instead of 400.
                    return Results.Conflict(new { error = ex.Message });
                }
            })
            .WithName("SavePrescription")
            .RequireScreen("till")
            .ForbidAtk();

        group.MapGet("/register", async (string? from, string? to, bool? controlledOnly, PharmacyService ph, CancellationToken ct) =>
            {
                // An omitted controlledOnly flag counts as false; from and to are handed over as
                // raw strings, unparsed.
                var rows = await ph.RegisterAsync(from, to, controlledOnly ?? false, ct);
                return Results.Ok(rows);
            })
            .WithName("PharmacyRegister")
            .RequireScreen("reports");

        return app;
    }
}
