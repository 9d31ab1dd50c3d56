/*
 * Registers the dine-in services and maps the floor, area, table and table-order endpoints under
 * /api/tables, all gated on the "tables" module. Each handler resolves TableService,
 * TablePaymentService or PrintService from the request scope and passes them the route ids, the
 * body and the session operator. It then turns the result into a response: null becomes 404
 * through Found, and argument or state errors become 400 or 409 through Run. Void and send pair a
 * TableService change with PrintService ticket jobs for the lines involved. Pay catches its own
 * exceptions so that a sale saved without a recorded payment can report its coupon.
 */
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;

namespace TelvoBex.Features.Tables;

/// <summary>Composition root for the dine-in feature.</summary>
public static partial class TableFeatures
{
    /// <summary>
    /// Scoped registrations give each request its own service instances, and both must be
    /// registered before the mapped handlers can resolve them.
    /// </summary>
    public static IServiceCollection AddTableFeatures(this IServiceCollection services)
    {
        services.AddScoped<TableService>();
        services.AddScoped<TablePaymentService>();
        return services;
    }

    public static IEndpointRouteBuilder MapTableFeatures(this IEndpointRouteBuilder app)
    {
        app.MapTableEndpoints();
        return app;
    }
}

/// <summary>Dine-in HTTP surface (settings → dine-in).</summary>
public static class TableEndpoints
{
    public static IEndpointRouteBuilder MapTableEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below inherits this prefix, tag and module requirement; reads and order
        // actions also need the tables screen, while area and table edits need an admin.
        var api = app.MapGroup("/api/tables")
            .WithTags("Tables")
            .RequireModule("tables");

        // ---- floor + areas (authenticated reads) ---------------------------
        api.MapGet("/floor", async (TableService t, CancellationToken ct) =>
            Results.Ok(await t.FloorAsync(ct))).WithName("TablesFloor").RequireScreen("tables");

        api.MapGet("/areas", async (TableService t, CancellationToken ct) =>
            Results.Ok(await t.AreasAsync(false, ct))).WithName("TableAreas").RequireScreen("tables");

        api.MapPost("/areas", async (UpsertAreaRequest body, TableService t, CancellationToken ct) =>
            await Run(async () => Results.Ok(await t.CreateAreaAsync(body, ct))))
            .WithName("CreateTableArea").RequireAdmin();

        // Update returns 404 when the service yields null for an unknown id, while create answers
        // 200 unless Run maps an error.
        api.MapPut("/areas/{id:guid}", async (Guid id, UpsertAreaRequest body, TableService t, CancellationToken ct) =>
            await Run(async () => Found(await t.UpdateAreaAsync(id, body, ct))))
            .WithName("UpdateTableArea").RequireAdmin();

        // The layout is saved against the area named in the route, and an unknown area gives 404.
        api.MapPut("/areas/{id:guid}/layout", async (Guid id, SaveLayoutRequest body, TableService t, CancellationToken ct) =>
            await Run(async () => Found(await t.SaveLayoutAsync(id, body, ct))))
            .WithName("SaveTableLayout").RequireAdmin();

        // ---- tables --------------------------------------------------------
        api.MapPost("/", async (UpsertTableRequest body, TableService t, CancellationToken ct) =>
            await Run(async () => Results.Ok(await t.CreateTableAsync(body, ct))))
            .WithName("CreateTable").RequireAdmin();

        api.MapPut("/{id:guid}", async (Guid id, UpsertTableRequest body, TableService t, CancellationToken ct) =>
            await Run(async () => Found(await t.UpdateTableAsync(id, body, ct))))
            .WithName("UpdateTable").RequireAdmin();

        // POST — opens the table's order (today if needed) and returns it.
        api.MapPost("/{id:guid}/order", async (Guid id, OpenOrderRequest body, HttpContext http, TableService t,
            CancellationToken ct) =>
            await Run(async () =>
            {
                // OrderOpenException is caught here, inside Run's action, so it becomes a 409 that
                // carries the conflicting order id; ArgumentException and
                // InvalidOperationException still fall through to Run.
                try { return Results.Ok(await t.OpenAsync(id, body, OperatorOf(http), ct)); }
                catch (OrderOpenException ex) { return Results.Conflict(new { error = ex.Message, orderId = ex.OrderId }); }
            }))
            .WithName("OpenTableOrder").RequireScreen("tables");

        // ---- orders --------------------------------------------------------
        var orders = api.MapGroup("/orders");

        // Reading an order needs only the tables screen, and a missing order is 404 through Found.
        orders.MapGet("/{id:guid}", async (Guid id, TableService t, CancellationToken ct) =>
            Found(await t.GetAsync(id, ct))).WithName("GetTableOrder").RequireScreen("tables");

        orders.MapPost("/{id:guid}/lines", async (Guid id, AddOrderLinesRequest body, HttpContext http, TableService t,
            CancellationToken ct) =>
            await Run(async () => Found(await t.AddLinesAsync(id, body, OperatorOf(http), ct))))
            .WithName("AddTableOrderLines").RequireScreen("tables");

        // Quantity and the optional note both come from the body; the note is passed as the last
        // argument, after the cancellation token.
        orders.MapPut("/{id:guid}/lines/{lineId:guid}", async (Guid id, Guid lineId, SetLineQuantityRequest body,
            TableService t, CancellationToken ct) =>
            await Run(async () => Found(await t.SetQuantityAsync(id, lineId, body.Quantity, ct, body.Note))))
            .WithName("SetTableOrderLine").RequireScreen("tables");

        orders.MapPost("/{id:guid}/lines/{lineId:guid}/void", async (Guid id, Guid lineId, ReasonRequest body,
            HttpContext http, TableService t, Features.Printing.PrintService p, CancellationToken ct) =>
            await Run(async () =>
            {
                // The void is applied first, and a null order returns 404 before anything is
                // printed.
                var order = await t.VoidLineAsync(id, lineId, body.Reason, OperatorOf(http), ct);
                if (order is null) return Results.NotFound();
                // Only the voided line is handed to the ticket printer with voided: true, so the
                // ticket covers just that line; if the returned order no longer lists it, the list
                // is empty.
                var line = order.Lines.Where(l => l.Id == lineId).ToList();
                var jobs = await p.OrderTicketsAsync(order, line, voided: true, OperatorOf(http), ct);
                return Results.Ok(new OrderPrintedDto(order, line, jobs));
            }))
            .WithName("VoidTableOrderLine").RequireScreen("tables");

        // Send = kitchen fires every unsent line and the ticket prints — the one
        // action, so a waiter never forgets to send before walking away. Returns
        // the order, the fired lines, and the ticket jobs; 409 when nothing is
        // unsent; 404 when the order is gone.
        orders.MapPost("/{id:guid}/send", async (Guid id, HttpContext http, TableService t,
            Features.Printing.PrintService p, CancellationToken ct) =>
            await Run(async () =>
            {
                var sent = await t.SendAsync(id, ct);
                if (sent is null) return Results.NotFound();
                // Tickets cover only sent.Sent, the lines fired by this call, not the whole order.
                var jobs = await p.OrderTicketsAsync(sent.Order, sent.Sent, voided: false, OperatorOf(http), ct);
                return Results.Ok(new OrderPrintedDto(sent.Order, sent.Sent, jobs));
            })).WithName("SendTableOrder").RequireScreen("tables");

        // Move, merge and transfer share one pattern: the body names the target table, order or
        // waiter, the session operator is passed along, and a null result is 404.
        orders.MapPost("/{id:guid}/move", async (Guid id, MoveOrderRequest body, HttpContext http, TableService t,
            CancellationToken ct) =>
            await Run(async () => Found(await t.MoveAsync(id, body.TableId, OperatorOf(http), ct))))
            .WithName("MoveTableOrder").RequireScreen("tables");

        orders.MapPost("/{id:guid}/merge", async (Guid id, MergeOrderRequest body, HttpContext http, TableService t,
            CancellationToken ct) =>
            await Run(async () => Found(await t.MergeAsync(id, body.IntoOrderId, OperatorOf(http), ct))))
            .WithName("MergeTableOrder").RequireScreen("tables");

        orders.MapPost("/{id:guid}/transfer", async (Guid id, TransferOrderRequest body, HttpContext http, TableService t,
            CancellationToken ct) =>
            await Run(async () => Found(await t.TransferAsync(id, body.WaiterId, OperatorOf(http), ct))))
            .WithName("TransferTableOrder").RequireScreen("tables");

        // Unlike move or merge, changing the guest count passes no operator.
        orders.MapPut("/{id:guid}/guests", async (Guid id, SetGuestsRequest body, TableService t,
            CancellationToken ct) =>
            await Run(async () => Found(await t.SetGuestsAsync(id, body.Guests, ct))))
            .WithName("SetTableOrderGuests").RequireScreen("tables");

        // POST — close at the till: settlements (+ totalDiscountPercent and/or
        // totalDiscountAmountMinor, musata-aware) → real workflow sale.
        // 200 + order + jobs on success; 409 when the till blocks the sale; 500
        // when the sale is saved but the ENVIO refused — the body then carries the
        // reason and couponId/coupon so the client can warn and reconcile
        // (the bill stays open — the operator retries, never re-picking payment).
        orders.MapPost("/{id:guid}/pay", async (Guid id, PayOrderRequest body, HttpContext http,
            TablePaymentService pay, CancellationToken ct) =>
        {
            // Pay is not wrapped in Run because it needs extra catches, and C# uses the first
            // matching catch, so the payment-not-recorded case is tried first and
            // InvalidOperationException last. The permission requirement is derived from the
            // body's total discount fields, and the quote endpoint applies the same rule.
            try
            {
                return Found(await pay.PayAsync(id, body, OperatorOf(http), ct));
            }
            catch (TablePaymentNotRecordedException ex)
            {
                // The coupon id and number in the 500 body let the client tie the saved sale to
                // the still-open bill; the coupon number is sent as a string.
                return Results.Json(
                    new { error = ex.Message, couponId = ex.Coupon.Id, coupon = ex.Coupon.CouponNumber.ToString() }, statusCode: 500);
            }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
            catch (Application.Licensing.LicenseBlockedException ex) { return Results.Json(new { error = ex.Message, code = "license_blocked" }, statusCode: 403); }
            catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
        }).WithName("PayTableOrder").ForbidAtk().RequireScreen("till").RequireScreen("tables")
            .RequirePermissionFor<PayOrderRequest>(
                b => Application.Permissions.RequestPermissions.ForTablePayment(b.TotalDiscountPercent, b.TotalDiscountAmountMinor),
                "sale.discount.total");

        // Pure math — what the book would say, no persistence, no till gate.
        orders.MapPost("/{id:guid}/quote", async (Guid id, PayOrderRequest body, TablePaymentService pay,
            CancellationToken ct) =>
            await Run(async () => Found(await pay.QuoteAsync(id, body, ct)))).WithName("QuoteTableOrder").RequireScreen("tables")
            .RequirePermissionFor<PayOrderRequest>(
                b => Application.Permissions.RequestPermissions.ForTablePayment(b.TotalDiscountPercent, b.TotalDiscountAmountMinor),
                "sale.discount.total");

        // Payments per sub-bill — drives the pay box's per-bill badge.
        orders.MapGet("/{id:guid}/payments", async (Guid id, TablePaymentService pay, CancellationToken ct) =>
            Results.Ok(await pay.PaymentsAsync(id, ct))).WithName("TableOrderPayments").RequireScreen("tables");

        // Cancel takes a reason and the operator, like void, but prints nothing.
        orders.MapPost("/{id:guid}/cancel", async (Guid id, ReasonRequest body, HttpContext http, TableService t,
            CancellationToken ct) =>
            await Run(async () => Found(await t.CancelAsync(id, body.Reason, OperatorOf(http), ct))))
            .WithName("CancelTableOrder").RequireScreen("tables");

        return app;
    }

    /// <summary>
    /// Maps a null service result to 404 and any other value to 200 with that value as the body.
    /// </summary>
    private static IResult Found<T>(T? value) => value is null ? Results.NotFound() : Results.Ok(value);

    /// <summary>Argument/state errors → 400/409 instead of a 500 stack trace.</summary>
    private static async Task<IResult> Run(Func<Task<IResult>> action)
    {
        // Only ArgumentException (400) and InvalidOperationException (409) are translated, each
        // into an error object; any other exception propagates unchanged.
        try { return await action(); }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
    }

    /// <summary>
    /// Null when the request has no session, so services receive a null operator id instead of an
    /// exception being thrown here.
    /// </summary>
    private static Guid? OperatorOf(HttpContext http) => http.CurrentSession()?.Operator.Id;
}
