/*
 * Registers the support service and background outbox, then maps four operator-only ticket
 * endpoints under one route group. Each handler calls SupportService inside Run, which turns the
 * service's known exceptions into 400, 404, 429 or 503 responses. Ticket creation passes the
 * current session's operator code, or null with no session. It answers 202 with a client id when
 * the service only queued the ticket, and 201 with the ticket when it was created directly.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;
using TelvoBex.Cloud;
using TelvoBex.Endpoints.Security;

namespace TelvoBex.Features.Support;

public static class SupportFeatures
{
    public static IServiceCollection AddSupportFeatures(this IServiceCollection services)
    {
        // Scoped, so each request, and each background pass that opens its own scope, gets a fresh
        // instance.
        services.AddScoped<SupportService>();
        services.AddHostedService<SupportOutboxHostedService>();
        return services;
    }

    public static IEndpointRouteBuilder MapSupportFeatures(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/support/tickets").WithTags("Support");

        // An empty pattern binds the handler to the group prefix itself.
        group.MapPost("", async (SendSupportTicketRequest body, HttpContext http,
            SupportService support, CancellationToken ct) => await Run(async () =>
        {
            var created = await support.CreateAsync(
                body, EndpointAccess.CurrentSession(http)?.Operator.Code, ct);
            // Queued means the ticket is held for later sending, so only the client id can be
            // returned yet.
            return created.Queued
                ? Results.Json(new { queued = true, clientId = created.ClientId }, statusCode: StatusCodes.Status202Accepted)
                : Results.Json(new { queued = false, ticket = created.Ticket }, statusCode: StatusCodes.Status201Created);
        })).WithName("CreateSupportTicket").RequireOperator();

        group.MapGet("", async (SupportService support, CancellationToken ct) => await Run(async () =>
            Results.Ok(await support.ListAsync(ct)))).WithName("ListSupportTickets").RequireOperator();

        // The guid constraint keeps non-GUID ids from matching this route at all.
        group.MapGet("/{id:guid}", async (Guid id, SupportService support, CancellationToken ct) => await Run(async () =>
            Results.Ok(await support.GetAsync(id, ct)))).WithName("GetSupportTicket").RequireOperator();

        group.MapPost("/{id:guid}/messages", async (Guid id, SendSupportReplyRequest body,
            SupportService support, CancellationToken ct) => await Run(async () =>
            Results.Ok(await support.ReplyAsync(id, body, ct)))).WithName("ReplySupportTicket").RequireOperator();

        return app;
    }

    /// <summary>
    /// Only the four listed exception kinds become responses; any other exception passes through
    /// unchanged. Subclasses of ArgumentException also yield 400.
    /// </summary>
    private static async Task<IResult> Run(Func<Task<IResult>> action)
    {
        try
        {
            return await action();
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
        catch (SupportNotFoundException ex)
        {
            return Results.NotFound(new { error = ex.Message });
        }
        catch (SupportQueueFullException ex)
        {
            // The machine-readable code lets clients tell a full queue apart from an unreachable
            // cloud, since both carry a free-text message.
            return Results.Json(new { error = ex.Message, code = "support_queue_full" },
                statusCode: StatusCodes.Status429TooManyRequests);
        }
        catch (SupportUnavailableException ex)
        {
            return Results.Json(new { error = ex.Message, code = "cloud_unavailable" },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }
}
