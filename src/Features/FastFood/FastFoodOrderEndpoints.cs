/*
 * Maps the fast-food order routes and the settings routes onto OrderService, with both route
 * groups behind RequireModule("fastfood"). Reads need RequireOperator, order changes need
 * RequireScreen("till"), and saving settings needs RequireAdmin. Every write except the delete
 * runs inside FastFoodFeatures.Run. Create and settings save also pass the operator that
 * FastFoodFeatures.Op takes from the request.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;

namespace TelvoBex.Features.FastFood;

public static class FastFoodOrderEndpoints
{
    public static IEndpointRouteBuilder MapFastFoodOrderEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/fastfood/orders").WithTags("FastFood").RequireModule("fastfood");
        group.MapGet("", async (OrderService orders, CancellationToken ct) =>
            Results.Ok(await orders.ActiveAsync(ct))).RequireOperator().WithName("FastFoodOrders");
        group.MapPost("", async (CreateOrderRequest body, HttpContext http, OrderService orders, CancellationToken ct) =>
            await FastFoodFeatures.Run(async () => await orders.CreateAsync(body, FastFoodFeatures.Op(http), ct))).RequireScreen("till").WithName("CreateFastFoodOrder");
        // Kuponi i shitur bashkangjitet porosisë së hapur.
        group.MapPost("/{id:guid}/coupon", async (Guid id, AttachOrderRequest body, OrderService orders, CancellationToken ct) =>
            await FastFoodFeatures.Run(async () => await orders.AttachAsync(id, body.CouponId, ct))).RequireScreen("till").WithName("AttachFastFoodOrder");
        // Discard does not go through FastFoodFeatures.Run. It maps false (order missing, bound to
        // a coupon, already cancelled or not discardable) straight to 404.
        group.MapDelete("/{id:guid}", async (Guid id, OrderService orders, CancellationToken ct) =>
            await orders.DiscardAsync(id, ct) ? Results.NoContent() : Results.NotFound()).RequireScreen("till").WithName("DiscardFastFoodOrder");
        // Lists unpaid deliveries from every day, not just today, oldest first.
        group.MapGet("/unpaid", async (OrderService orders, CancellationToken ct) =>
            Results.Ok(await orders.UnpaidAsync(ct))).RequireOperator().WithName("UnpaidFastFoodDeliveries");
        group.MapPut("/{id:guid}/status", async (Guid id, SetOrderStatusRequest body, OrderService orders, CancellationToken ct) =>
            await FastFoodFeatures.Run(async () => await orders.SetStatusAsync(id, body.Status, ct))).RequireScreen("till").WithName("SetFastFoodOrderStatus");

        // Settings have their own route prefix but the same module gate. The body carries the
        // delivery coupon mode, which OrderService validates.
        var settings = app.MapGroup("/api/fastfood/settings").WithTags("FastFood").RequireModule("fastfood");
        settings.MapGet("", async (OrderService orders, CancellationToken ct) =>
            Results.Ok(new FastFoodSettingsDto(await orders.DeliveryModeAsync(ct)))).RequireOperator().WithName("FastFoodSettings");
        settings.MapPut("", async (FastFoodSettingsDto body, HttpContext http, OrderService orders, CancellationToken ct) =>
            await FastFoodFeatures.Run(async () => await orders.SetDeliveryModeAsync(body.DeliveryCoupon, FastFoodFeatures.Op(http), ct)))
            .RequireAdmin().WithName("SaveFastFoodSettings");
        return app;
    }
}
