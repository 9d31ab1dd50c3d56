/*
 * Registers QuickButtonService and maps /api/till/quick-buttons: any operator can read the ordered
 * article ids, with an ETag, and only an admin can replace them.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using TelvoBex.Endpoints.Http;
using TelvoBex.Endpoints.Security;

namespace TelvoBex.Features.Till;

public static class QuickButtonFeatures
{
    public static IServiceCollection AddQuickButtonFeatures(this IServiceCollection services)
    {
        services.AddScoped<QuickButtonService>();
        return services;
    }

    public static IEndpointRouteBuilder MapQuickButtonFeatures(this IEndpointRouteBuilder app)
    {
        RouteGroupBuilder group = app.MapGroup("/api/till/quick-buttons").WithTags("Till");

        group.MapGet("", async (QuickButtonService buttons, CancellationToken ct) =>
                Results.Ok(await buttons.GetAsync(ct)))
            .WithName("QuickButtons")
            .RequireOperator()
            .WithETag();

        group.MapPut("", async (
                SetQuickButtonsRequest body,
                HttpContext http,
                QuickButtonService buttons,
                CancellationToken ct) =>
            {
                try
                {
                    // The session operator id, null without a session, goes into the audit entry,
                    // and the response is the saved list as read back.
                    IReadOnlyList<Guid> saved = await buttons.SetAsync(body.ArticleIds, http.CurrentSession()?.Operator.Id, ct);
                    return Results.Ok(saved);
                }
                catch (ArgumentException e)
                {
                    // Validation failures, such as too many buttons or an unknown article, become
                    // 400 with a message field rather than error.
                    return Results.BadRequest(new { message = e.Message });
                }
            })
            .WithName("SetQuickButtons")
            .RequireAdmin();

        return app;
    }
}
