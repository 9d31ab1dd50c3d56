/*
 * Exposes the printing HTTP API under /api/printing. Each handler resolves PrintService from DI
 * and delegates to it, so this class only shapes requests and responses. Writes that can reject
 * input go through Run, which turns an ArgumentException into a 400 with an error message. Lookups
 * by id go through Found, which turns a null result into a 404. Read endpoints call the service
 * directly and return 200.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Printing;

namespace TelvoBex.Features.Printing;

public static class PrintEndpoints
{
    // Destinations + routes are admin because retargeting printers and routing kitchen tickets are
    // configuration decisions; listing and retrying jobs is day-to-day operation.
    public static IEndpointRouteBuilder MapPrintEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/printing").WithTags("Printing");

        g.MapGet("/destinations", async (PrintService p, CancellationToken ct) => Results.Ok(await p.DestinationsAsync(ct)))
            .RequireOperator().WithName("PrintDestinations");
        g.MapPost("/destinations", async (UpsertPrintDestinationRequest body, PrintService p, CancellationToken ct) =>
            await Run(async () => Results.Ok(await p.CreateAsync(body, ct))))
            .RequireAdmin().WithName("CreatePrintDestination");
        // The {id:guid} constraint means a malformed id never reaches the handler, and routing
        // answers it with 404.
        g.MapPut("/destinations/{id:guid}", async (Guid id, UpsertPrintDestinationRequest body, PrintService p, CancellationToken ct) =>
            await Run(async () => Found(await p.UpdateAsync(id, body, ct))))
            .RequireAdmin().WithName("UpdatePrintDestination");
        // The test call records which operator triggered it, and OperatorOf yields null when the
        // request has no session.
        g.MapPost("/destinations/{id:guid}/test", async (Guid id, HttpContext http, PrintService p, CancellationToken ct) =>
            await Run(async () => Found(await p.TestAsync(id, OperatorOf(http), ct))))
            .RequireAdmin().WithName("TestPrintDestination");

        g.MapGet("/routes/{purpose}", async (string purpose, PrintService p, CancellationToken ct) =>
            Results.Ok(await p.RoutesAsync(purpose, ct))).RequireOperator().WithName("PrintRoutes");
        g.MapPut("/routes/{purpose}", async (string purpose, SetPrintRoutesRequest body, PrintService p, CancellationToken ct) =>
            await Run(async () => Results.Ok(await p.SetRoutesAsync(purpose, body, ct))))
            .RequireAdmin().WithName("SetPrintRoutes");

        // A missing take query value becomes 100, and any supplied number, including zero or a
        // negative, is passed to JobsAsync as given.
        g.MapGet("/jobs", async (int? take, PrintService p, CancellationToken ct) =>
            Results.Ok(await p.JobsAsync(take ?? 100, ct))).RequireOperator().WithName("PrintJobs");
        g.MapPost("/jobs/{id:guid}/retry", async (Guid id, PrintService p, CancellationToken ct) =>
            await Run(async () => Found(await p.RetryAsync(id, ct))))
            .RequireOperator().ForbidAtk().WithName("RetryPrintJob");

        return app;
    }

    private static IResult Found<T>(T? value) => value is null ? Results.NotFound() : Results.Ok(value);
    private static async Task<IResult> Run(Func<Task<IResult>> action)
    {
        // Only ArgumentException is mapped to 400, and any other exception propagates out of the
        // handler.
        try { return await action(); }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
    }
    private static Guid? OperatorOf(HttpContext http) => EndpointAccess.CurrentSession(http)?.Operator.Id;
}
