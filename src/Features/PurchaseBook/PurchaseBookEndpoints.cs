/*
 * Exposes the purchase book under /api/purchase-book, gated by the books module for the whole
 * group and the books screen on each endpoint, with every handler delegating to the scoped
 * PurchaseBookService. Most handlers go through Run, which maps service validation exceptions to
 * 409 or 400, and write calls pass the current session's operator id. Entry and generation bodies
 * reuse the sales book's request types.
 */
using Microsoft.AspNetCore.Mvc;
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;
using TelvoBex.Features.SalesBook;

namespace TelvoBex.Features.PurchaseBook;

/// <summary>
/// HTTP surface for the purchase book: the book for a period, manual entries,
/// generated runs and their XLSX download.
/// </summary>
public static class PurchaseBookEndpoints
{
    public static IEndpointRouteBuilder MapPurchaseBookEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/purchase-book").WithTags("PurchaseBook").RequireModule("books");

        // Period is passed through unparsed and may be null; BuildAsync decides what it means, and
        // a rejected value comes back as 400 or 409 through Run.
        group.MapGet("", async (
            [FromServices] PurchaseBookService book,
            [FromQuery] string? period,
            CancellationToken ct) => await Run(async () => Results.Ok(await book.BuildAsync(period, ct))))
            .WithName("GetPurchaseBook")
            .RequireScreen("books");

        group.MapGet("/entries", async (
            [FromServices] PurchaseBookService book, [FromQuery] string? period, CancellationToken ct) =>
            await Run(async () => Results.Ok(await book.EntriesAsync(period, ct))))
            .WithName("ListPurchaseBookEntries")
            .RequireScreen("books");

        group.MapPost("/entries", async (
            HttpContext http, [FromBody] UpsertSalesBookEntryRequest body, [FromServices] PurchaseBookService book,
            CancellationToken ct) =>
            await Run(async () => Results.Ok(await book.CreateEntryAsync(body, OperatorOf(http), ct))))
            .WithName("CreatePurchaseBookEntry")
            .RequireScreen("books");

        group.MapPut("/entries/{id:guid}", async (
            Guid id, HttpContext http, [FromBody] UpsertSalesBookEntryRequest body,
            [FromServices] PurchaseBookService book, CancellationToken ct) =>
            await Run(async () =>
            {
                // A null result means no entry has that id, so it is answered with 404 rather than
                // an error.
                var updated = await book.UpdateEntryAsync(id, body, OperatorOf(http), ct);
                return updated is null ? Results.NotFound() : Results.Ok(updated);
            }))
            .WithName("UpdatePurchaseBookEntry")
            .RequireScreen("books");

        // Not wrapped in Run, so service exceptions here are not mapped to 400 or 409; a false
        // result from the service becomes 404.
        group.MapDelete("/entries/{id:guid}", async (
            Guid id, HttpContext http, [FromServices] PurchaseBookService book, CancellationToken ct) =>
            await book.DeleteEntryAsync(id, OperatorOf(http), ct) ? Results.NoContent() : Results.NotFound())
            .WithName("DeletePurchaseBookEntry")
            .RequireScreen("books");

        // When take is omitted the service is asked for 50 runs; no bounds are applied to the
        // value here.
        group.MapGet("/runs", async (
            [FromServices] PurchaseBookService book, [FromQuery] int? take, CancellationToken ct) =>
            Results.Ok(await book.RunsAsync(take ?? 50, ct)))
            .WithName("ListPurchaseBookRuns")
            .RequireScreen("books");

        group.MapPost("/runs", async (
            HttpContext http, [FromBody] GenerateSalesBookRequest body, [FromServices] PurchaseBookService book,
            CancellationToken ct) =>
            await Run(async () => Results.Ok(await book.GenerateAsync(body.Period, OperatorOf(http), ct))))
            .WithName("GeneratePurchaseBook")
            .RequireScreen("books");

        // FileAsync yields null for an unknown run, which is answered with 404; otherwise the
        // bytes are served as an XLSX download under the file name the service returns.
        group.MapGet("/runs/{id:guid}/xlsx", async (
            Guid id, [FromServices] PurchaseBookService book, CancellationToken ct) =>
        {
            var file = await book.FileAsync(id, ct);
            return file is null
                ? Results.NotFound()
                : Results.File(file.Value.Bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", file.Value.FileName);
        })
            .WithName("DownloadPurchaseBook")
            .RequireScreen("books");

        return app;
    }

    /// <summary>
    /// Only two exception types are caught: SalesBookInvalidException becomes 409 carrying its
    /// message and issue list, and ArgumentException becomes 400 with the message; any other
    /// exception propagates.
    /// </summary>
    private static async Task<IResult> Run(Func<Task<IResult>> work)
    {
        try
        {
            return await work();
        }
        catch (SalesBookInvalidException ex)
        {
            return Results.Conflict(new { error = ex.Message, issues = ex.Issues });
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Null when the request has no current session, in which case the service receives no operator
    /// id.
    /// </summary>
    private static Guid? OperatorOf(HttpContext http) => TelvoBex.Endpoints.Security.EndpointAccess.CurrentSession(http)?.Operator.Id;
}
