/*
 * Registers the stock HTTP API under /api/stock and forwards each request to StockService. Each
 * route carries its own operator, screen, admin or permission requirement on top of the group's
 * module gate. Most handlers map service results the same way: a null result becomes 404, an
 * ArgumentException becomes 400 with its message, and anything else becomes 200 with the result.
 * Write routes pass the current session's operator id to the service through OperatorOf, and that
 * id may be null.
 */
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Enums;
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Stock;

public static class StockEndpoints
{
    public static IEndpointRouteBuilder MapStockEndpoints(this IEndpointRouteBuilder app)
    {
        // RequireModule is set on the group, so every route below also needs the stock module.
        var stock = app.MapGroup("/api/stock")
            .WithTags("Stock")
            .RequireModule("stock");

        // Inside the handlers, stock is the injected StockService, which shadows the route group
        // of the same name.
        stock.MapGet("/items", async ([FromQuery] string? q, StockService stock, CancellationToken ct)
                => Results.Ok(await stock.ListAsync(q, ct)))
            .RequireOperator()
            .WithName("ListStockItems");

        stock.MapGet("/items/{id:guid}/movements",
                async (Guid id, [FromQuery] int? limit, StockService stock, CancellationToken ct) =>
                { var rows = await stock.MovementsAsync(id, limit, ct); return rows is null ? Results.NotFound() : Results.Ok(rows); })
            .RequireOperator()
            .WithName("StockMovements");

        // Partitë e magazinuara; `?all=true` i sjell të gjitha.
        stock.MapGet("/lots", async ([FromQuery] Guid? itemId, [FromQuery] int? expiringWithinDays, [FromQuery] bool? all, StockService stock, CancellationToken ct)
                => Results.Ok(await stock.LotsAsync(itemId, expiringWithinDays, all ?? false, ct)))
            .RequireOperator()
            .WithName("StockLots");

        stock.MapPost("/items/{id:guid}/lots", async (Guid id, SetStockLotRequest body, HttpContext http, StockService stock, CancellationToken ct) =>
            {
                // A null result from SetLotAsync becomes 404 and an ArgumentException becomes 400
                // with its message, the same mapping Run applies.
                try
                {
                    var r = await stock.SetLotAsync(id, body, http.OperatorOf(), ct);
                    return r is null ? Results.NotFound() : Results.Ok(r);
                }
                catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
            })
            .RequireScreen("stock")
            .WithName("SetStockLot");

        stock.MapGet("/summary", async (StockService stock, CancellationToken ct) => Results.Ok(await stock.SummaryAsync(ct)))
            .RequireOperator()
            .WithName("StockSummary");

        stock.MapPut("/items/{id:guid}/minimum", async (Guid id, StockMinimumRequest body, HttpContext http, StockService stock, CancellationToken ct) =>
                await Run(() => stock.SetMinimumAsync(id, body.Minimum, http.OperatorOf(), ct)))
            .RequireScreen("stock")
            .WithName("SetStockMinimum");

        stock.MapGet("/integrity", async (StockService stock, CancellationToken ct) => Results.Ok(await stock.IntegrityAsync(ct)))
            .RequireOperator()
            .WithName("StockIntegrity");

        stock.MapPut("/items/{id:guid}/tracking", async (Guid id, SetStockTrackingRequest body, HttpContext http, StockService stock, CancellationToken ct) =>
            {
                var result = await stock.SetTrackingAsync(id, body.TracksStock, http.OperatorOf(), ct);
                return result is null ? Results.NotFound() : Results.Ok(result);
            })
            .RequireScreen("stock")
            .WithName("SetStockTracking");

        stock.MapPost("/items/{id:guid}/count", async (Guid id, StockCountRequest body, HttpContext http, StockService stock, CancellationToken ct)
                => await Run(() => stock.CountAsync(id, body.Quantity, body.Reason, http.OperatorOf(), ct, OperatorRoles.IsAdministrator(EndpointAccess.CurrentRole(http)), body.UnitCostMinor)))
            .RequireAdmin()
            .RequirePermission("stock.count")
            .WithName("StockCount");

        stock.MapGet("/opening", async (StockService stock, CancellationToken ct)
                => Results.Ok(await stock.OpeningAsync(ct)))
            .RequireOperator()
            .WithName("StockOpening");

        // Mbyllja manuale e ditës (pronari ose administratori).
        stock.MapPost("/opening/close", async (HttpContext http, StockService stock, CancellationToken ct) =>
            {
                try { return Results.Ok(await stock.CloseOpeningAsync(http.OperatorOf(), ct)); }
                catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
            })
            .RequireAdmin()
            .WithName("CloseStockOpening");

        stock.MapPost("/items/{id:guid}/waste", async (Guid id, StockWasteRequest body, HttpContext http, StockService stock, CancellationToken ct)
                => await Run(() => stock.WasteAsync(id, body.Quantity, body.Reason, http.OperatorOf(), ct, body.LotId)))
            .RequireScreen("stock")
            .RequirePermission("stock.waste")
            .WithName("StockWaste");

        // Numërim për shumë artikuj në një kërkesë.
        stock.MapPost("/counts", async (StockCountSheetRequest body, HttpContext http, StockService stock, CancellationToken ct) =>
            {
                try { return Results.Ok(await stock.CountManyAsync(body, http.OperatorOf(), ct)); }
                catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
            })
            .RequireAdmin()
            .RequirePermission("stock.count")
            .WithName("StockCountSheet");

        stock.MapPost("/waste", async (StockWasteBatchRequest body, HttpContext http, StockService stock, CancellationToken ct) =>
            {
                // The service result is wrapped in an object under the key recorded instead of
                // being returned bare.
                try { return Results.Ok(new { recorded = await stock.WasteManyAsync(body, http.OperatorOf(), ct) }); }
                catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
            })
            .RequireScreen("stock")
            .RequirePermission("stock.waste")
            .WithName("StockWasteBatch");

        stock.MapGet("/count-sheet.pdf", async (StockService stock, TelradorDbContext db, ITelradorClock clock, CancellationToken ct) =>
            {
                var all = await stock.ListAsync(null, ct);
                // Only tracked items whose article is active are listed, sorted by name under
                // sq-AL culture rules and ignoring case.
                var items = all.Where(i => i.TracksStock && i.ArticleActive)
                    .OrderBy(i => i.Name, StringComparer.Create(new CultureInfo("sq-AL"), ignoreCase: true))
                    .ToList();

                // The first business row supplies the heading, and an empty name is rendered when
                // there is none.
                var business = await db.Businesses.FirstOrDefaultAsync(ct);
                var bytes = CountSheetPdf.Render(business?.Name ?? "", clock.LocalNow, items);
                // The file name ends with the local date in yyyy-MM-dd form.
                return Results.File(bytes, "application/pdf", $"fleta-e-numerimit-{clock.LocalNow:yyyy-MM-dd}.pdf");
            })
            .RequireScreen("stock")
            .WithName("StockCountSheetPdf");

        stock.MapGet("/log", async ([FromQuery] string? type, [FromQuery] string? from, [FromQuery] string? to, StockService stock, CancellationToken ct) =>
            {
                // type, from and to arrive as raw strings, and an ArgumentException from LogAsync
                // is returned as 400 with its message.
                try { return Results.Ok(await stock.LogAsync(type, from, to, ct)); }
                catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
            })
            .RequireScreen("stock")
            .WithName("StockLog");

        return app;
    }

    private static Guid? OperatorOf(this HttpContext http)
        => EndpointAccess.CurrentSession(http)?.Operator.Id;

    /// <summary>
    /// Shared by the routes whose service call returns a StockItemDto. A null result becomes 404,
    /// an ArgumentException becomes 400 with its message, and any other exception propagates to the
    /// caller.
    /// </summary>
    private static async Task<IResult> Run(Func<Task<StockItemDto?>> action)
    {
        try
        {
            var item = await action();
            return item is null ? Results.NotFound() : Results.Ok(item);
        }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
    }
}
