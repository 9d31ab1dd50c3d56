/*
 * Maps the purchase-order HTTP routes under one group that needs the purchases module, and each
 * route also needs the purchases screen. Every handler hands its work to PurchaseOrderService.
 * Found turns a null result into 404, and Run turns an ArgumentException from the service into a
 * 400 carrying the message. Create, send, mark-sent and cancel also pass the operator of the
 * current session, which may be null.
 */
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;

namespace TelvoBex.Features.Purchases;

/// <summary>HTTP do "ordem de compra" — pedido a fornecedor, modelado à semelhança da nota fiscal.</summary>
public static class PurchaseOrderEndpoints
{
    /// <summary>
    /// Returns the same builder so registration calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapPurchaseOrderEndpoints(this IEndpointRouteBuilder app)
    {
        // The module requirement on the group applies to every route below, on top of each route's
        // own screen requirement.
        var group = app.MapGroup("/api/purchases/orders").WithTags("Purchases")
            .RequireModule("purchases");

        // Sugestão de reposição: GET (não POST) para a janela ficar na query string.
        group.MapGet("/proposal", async (Guid partnerId, int? weeks, decimal? coverWeeks, bool? all, PurchaseOrderService orders, CancellationToken ct) =>
            Results.Ok(await orders.ProposalAsync(partnerId, weeks ?? 4, coverWeeks ?? 1m, all ?? false, ct)))
            .WithName("PurchaseOrderProposal")
            .RequireScreen("purchases");

        group.MapGet("", async (PurchaseOrderService orders, CancellationToken ct) =>
                Results.Ok(await orders.ListAsync(ct)))
            .WithName("PurchaseOrders")
            .RequireScreen("purchases");

        // Answers 404 when GetAsync yields null.
        group.MapGet("/{id:guid}", async (Guid id, PurchaseOrderService orders, CancellationToken ct) =>
                Found(await orders.GetAsync(id, ct)))
            .WithName("GetPurchaseOrder")
            .RequireScreen("purchases");

        // The body is bound from JSON, and an ArgumentException thrown by CreateAsync comes back
        // as a 400 through Run.
        group.MapPost("", async (CreatePurchaseOrderRequest body, HttpContext http, PurchaseOrderService orders, CancellationToken ct) =>
                await Run(async () => Results.Ok(await orders.CreateAsync(body, OperatorOf(http), ct))))
            .WithName("CreatePurchaseOrder")
            .RequireScreen("purchases");

        group.MapGet("/{id:guid}/pdf", async (Guid id, PurchaseOrderService orders, CancellationToken ct) =>
        {
            // A null document becomes 404, and any other result is returned as a PDF download
            // under the file name the service supplies.
            var doc = await orders.PdfAsync(id, ct);
            return doc is { } d ? Results.File(d.Bytes, "application/pdf", d.FileName) : Results.NotFound();
        })
            .WithName("PurchaseOrderPdf")
            .RequireScreen("purchases");

        // Only the recipient address is read from the body, and a null result from SendAsync gives
        // 404.
        group.MapPost("/{id:guid}/send", async (Guid id, SendPurchaseOrderRequest body, HttpContext http, PurchaseOrderService orders, CancellationToken ct) =>
                await Run(async () => Found(await orders.SendAsync(id, body.To, OperatorOf(http), ct))))
            .WithName("SendPurchaseOrder")
            .RequireScreen("purchases");

        // Marca como enviada sem disparar o e-mail — para processos que mandam pelo WhatsApp/portal.
        group.MapPost("/{id:guid}/mark-sent", async (Guid id, HttpContext http, PurchaseOrderService orders, CancellationToken ct) =>
                await Run(async () => Found(await orders.MarkSentAsync(id, OperatorOf(http), ct))))
            .WithName("MarkPurchaseOrderSent")
            .RequireScreen("purchases");

        // Cancelling takes no body, only the id and the session's operator.
        group.MapPost("/{id:guid}/cancel", async (Guid id, HttpContext http, PurchaseOrderService orders, CancellationToken ct) =>
                await Run(async () => Found(await orders.CancelAsync(id, OperatorOf(http), ct))))
            .WithName("CancelPurchaseOrder")
            .RequireScreen("purchases");

        return app;
    }

    /// <summary>
    /// For example, a null value gives 404, while a non-null order gives 200 with that order as
    /// JSON.
    /// </summary>
    private static IResult Found<T>(T? value) => value is null ? Results.NotFound() : Results.Ok(value);

    /// <summary>
    /// Only ArgumentException and its subclasses, such as ArgumentNullException, are mapped to 400,
    /// and every other exception propagates.
    /// </summary>
    private static async Task<IResult> Run(Func<Task<IResult>> action)
    {
        try
        {
            // The await has to stay inside the try so that exceptions thrown asynchronously are
            // caught here.
            return await action();
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Yields null when no current session is found.
    /// </summary>
    private static Guid? OperatorOf(HttpContext http)
        => EndpointAccess.CurrentSession(http)?.Operator.Id;
}
