/*
 * Maps the stock-sale settings routes under one group that requires the "stock" module. Operators
 * can read the settings, callers with the "stock" screen can read the report of sales made without
 * stock, and admins can save the settings. Each handler passes the work to StockSaleRuleService,
 * taken from DI, and wraps its result in a 200 response.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;

namespace TelvoBex.Features.Stock;

/// <summary>Stock-sale settings & the exception report.</summary>
public static class StockSaleRuleEndpoints
{
    public static IEndpointRouteBuilder MapStockSaleRuleEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/stock/settings").WithTags("Stock").RequireModule("stock");

        EndpointAccess.RequireOperator(g.MapGet("", async ([FromServices] StockSaleRuleService rule, CancellationToken ct) =>
            Results.Ok(await rule.GetAsync(ct))).WithName("StockSaleSettings"));

        // The exceptional-sale report: sales made without stock on hand.
        EndpointAccess.RequireScreen(g.MapGet("/sold-without-stock", async (int? take,
            [FromServices] StockSaleRuleService rule, CancellationToken ct) =>
            Results.Ok(await rule.SoldWithoutStockAsync(take ?? 200, ct)))
            .WithName("SoldWithoutStock"), "stock");

        EndpointAccess.RequireAdmin(g.MapPut("", async (SaveStockSaleSettingsRequest body, HttpContext http,
            [FromServices] StockSaleRuleService rule, CancellationToken ct) =>
        {
            // An ArgumentException from SetAsync becomes a 400 whose body is { error = message },
            // and any other exception propagates. When there is no current session, a null
            // operator id is passed on unchanged.
            try { return Results.Ok(await rule.SetAsync(body, EndpointAccess.CurrentSession(http)?.Operator.Id, ct)); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        }).WithName("SaveStockSaleSettings"));
        // Returning the builder lets startup chain further Map calls.
        return app;
    }
}
