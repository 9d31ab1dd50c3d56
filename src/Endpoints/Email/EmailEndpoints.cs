/*
 * Registers the email-configuration HTTP routes under one group that requires an operator. Reading
 * settings needs only that, while changing settings or sending a test message also pass through
 * RequireAdminWhenReady. When the email service throws ArgumentException, for example on invalid
 * settings or a bad recipient, the route returns 400 with the exception message instead of an
 * error response.
 */
using TelvoBex.Application.Email;
using TelvoBex.Endpoints.Security;

namespace TelvoBex.Endpoints.Email;

public static class EmailEndpoints
{
    public static RouteGroupBuilder MapEmailEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/email").WithTags("Email").RequireOperator();

        g.MapGet("/settings", async (IEmailService email, CancellationToken ct) =>
            Results.Ok(await email.GetSettingsAsync(ct)))
            .WithName("GetEmailSettings");

        g.MapPut("/settings", async (UpsertEmailSettingsRequest body, IEmailService email, CancellationToken ct) =>
        {
            try { return Results.Ok(await email.UpsertSettingsAsync(body, ct)); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        }).WithName("UpsertEmailSettings").RequireAdminWhenReady();

        g.MapPost("/test", async (SendTestEmailRequest body, HttpContext http, IEmailService email, CancellationToken ct) =>
        {
            // A missing recipient is passed as an empty string, so the service decides how to
            // reject it. The operator id is null when no current session is found.
            try { return Results.Ok(await email.SendTestAsync(body.To ?? "", EndpointAccess.CurrentSession(http)?.Operator.Id, ct)); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        }).WithName("SendTestEmail").RequireAdminWhenReady();

        return g;
    }
}
