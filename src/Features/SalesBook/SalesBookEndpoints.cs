/*
 * Maps the sales-book HTTP API under /api/sales-book: period views, entry listing, entry create,
 * update and delete, generated runs and their XLSX download. Each handler delegates to the scoped
 * SalesBookService. Most handlers wrap the call in Run, so a validation failure comes back as 409
 * or 400. The write handlers pass the current session operator's id, or null when there is no
 * session.
 */
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;

namespace TelvoBex.Features.SalesBook;

/// <summary>
/// API-të e Regjistrit të Shitjeve. Kërkon modulin “books”.
/// </summary>
public static class SalesBookEndpoints
{
    public static IEndpointRouteBuilder MapSalesBookEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route here needs the books module at group level, and each route below also
        // requires the books screen.
        var group = app.MapGroup("/api/sales-book").WithTags("SalesBook").RequireModule("books");

        // Grouping goes to the service exactly as sent; an ArgumentException thrown from there is
        // turned into a 400 by Run.
        group.MapGet("", async (string period, string? grouping, SalesBookService book, CancellationToken ct) =>
                await Run(async () => Results.Ok(await book.BuildAsync(period, ct, grouping))))
            .WithName("GetSalesBook").RequireScreen("books");

        group.MapGet("/entries", async (string period, SalesBookService book, CancellationToken ct) =>
                await Run(async () => Results.Ok(await book.EntriesAsync(period, ct))))
            .WithName("ListSalesBookEntries").RequireScreen("books");

        group.MapPost("/entries", async (UpsertSalesBookEntryRequest body, HttpContext http, SalesBookService book, CancellationToken ct) =>
                await Run(async () => Results.Ok(await book.CreateEntryAsync(body, OperatorOf(http), ct))))
            .WithName("CreateSalesBookEntry").RequireScreen("books");

        group.MapPut("/entries/{id:guid}", async (Guid id, UpsertSalesBookEntryRequest body, HttpContext http, SalesBookService book, CancellationToken ct) =>
                await Run(async () =>
                {
                    // A null result means no entry has this id, and it is answered with 404
                    // instead of an empty 200.
                    var dto = await book.UpdateEntryAsync(id, body, OperatorOf(http), ct);
                    return dto is null ? Results.NotFound() : Results.Ok(dto);
                }))
            .WithName("UpdateSalesBookEntry").RequireScreen("books");

        group.MapDelete("/entries/{id:guid}", async (Guid id, HttpContext http, SalesBookService book, CancellationToken ct) =>
                await book.DeleteEntryAsync(id, OperatorOf(http), ct) ? Results.NoContent() : Results.NotFound())
            .WithName("DeleteSalesBookEntry").RequireScreen("books");

        // When the query omits take, 50 is used.
        group.MapGet("/runs", async ([FromQuery] int? take, SalesBookService book, CancellationToken ct) =>
                Results.Ok(await book.RunsAsync(take ?? 50, ct)))
            .WithName("ListSalesBookRuns").RequireScreen("books");

        group.MapPost("/runs", async (GenerateSalesBookRequest body, HttpContext http, SalesBookService book, CancellationToken ct) =>
                await Run(async () =>
                    Results.Ok(await book.GenerateAsync(body.Period, OperatorOf(http), ct, body.Grouping))))
            .WithName("GenerateSalesBook").RequireScreen("books");

        group.MapGet("/runs/{id:guid}/xlsx", async (Guid id, SalesBookService book, CancellationToken ct) =>
        {
            // A null result means there is no such run. Otherwise Item2 of the pair is sent as the
            // body and Item1 as the download file name.
            var file = await book.FileAsync(id, ct);
            return file is null
                ? Results.NotFound()
                : Results.File(file.Value.Item2, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", file.Value.Item1);
        })
            .WithName("DownloadSalesBook").RequireScreen("books");

        return app;
    }

    // Regjistri i pavlefshëm kthehet si 409 me problemet, argumentet e pasakta si 400.
    private static async Task<IResult> Run(Func<Task<IResult>> work)
    {
        // The invalid-book case is matched first so it keeps its Issues list in a 409. Exception
        // types other than these two are not caught here and propagate.
        try { return await work(); }
        catch (SalesBookInvalidException e) { return Results.Conflict(new { message = e.Message, issues = e.Issues }); }
        catch (ArgumentException e) { return Results.BadRequest(new { message = e.Message }); }
    }

    // Operatori i sesionit aktual, nëse ka.
    private static Guid? OperatorOf(HttpContext http)
        => EndpointAccess.CurrentSession(http)?.Operator.Id;
}
