/*
 * Exposes the purchase invoice HTTP API under /api/purchases, which needs the purchases module and
 * screen, and hands every operation to PurchaseService. Handlers turn service results into status
 * codes. A null result becomes 404, or 204 for the last price. DuplicatePurchaseException becomes
 * 409 with the existing id, and ArgumentException becomes 400. On cancel,
 * InvalidOperationException also becomes 409. Write operations receive the calling operator's id
 * from the current session, and cancelling also requires the purchase.cancel permission.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;

namespace TelvoBex.Features.Purchases;

/// <summary>შესყიდვის დოკუმენტების endpoint-ები. იგივე ნომრის დუბლიკატი — 409,
/// არასწორი მონაცემი — 400.</summary>
public static class PurchaseEndpoints
{
    public static IEndpointRouteBuilder MapPurchaseEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/purchases")
            .WithTags("Purchases")
            .RequireModule("purchases");

        // from and to are non-nullable, so minimal APIs reject a request that lacks them with 400
        // before this runs; partnerId may be omitted.
        group.MapGet("", async (string from, string to, Guid? partnerId, PurchaseService purchases, CancellationToken ct) =>
            {
                return Results.Ok(await purchases.ListAsync(from, to, partnerId, ct));
            })
            .RequireScreen("purchases")
            .WithName("ListPurchases");

        // ბოლო ფასი — ფასის ჩამოშვებისას წინასწარ შევსება (CONTRACTS §5.4).
        group.MapGet("/last-price", async (Guid partnerId, Guid stockItemId, PurchaseService purchases, CancellationToken ct) =>
            {
                var last = await purchases.LastPriceAsync(partnerId, stockItemId, ct);
                // A partner and item with no earlier purchase gets an empty 204 success instead of
                // a 404.
                return last is null ? Results.NoContent() : Results.Ok(last);
            })
            .RequireScreen("purchases")
            .WithName("PurchaseLastPrice");

        group.MapGet("/{id:guid}", async (Guid id, PurchaseService purchases, CancellationToken ct) =>
            {
                var doc = await purchases.GetAsync(id, ct);
                return doc is null ? Results.NotFound() : Results.Ok(doc);
            })
            .RequireScreen("purchases")
            .WithName("GetPurchase");

        group.MapPost("", async (CreatePurchaseRequest body, HttpContext http, PurchaseService purchases, CancellationToken ct) =>
            {
                try
                {
                    var created = await purchases.CreateAsync(body, OperatorOf(http), ct);
                    // The Location header points at the GET /{id} route for the new document.
                    return Results.Created($"/api/purchases/{created.Id}", created);
                }
                catch (DuplicatePurchaseException ex)
                {
                    // The body carries the id of the document that already has this number, so the
                    // client can open it.
                    return Results.Conflict(new { error = ex.Message, id = ex.ExistingId });
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
            })
            .RequireScreen("purchases")
            .WithName("CreatePurchase");

        group.MapPost("/{id:guid}/cancel", async (Guid id, CancelPurchaseRequest body, HttpContext http, PurchaseService purchases, CancellationToken ct) =>
            {
                try
                {
                    // The operator id may be null when the request has no session.
                    var doc = await purchases.CancelAsync(id, body.Reason, OperatorOf(http), ct);
                    return doc is null ? Results.NotFound() : Results.Ok(doc);
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
                catch (InvalidOperationException ex)
                {
                    // Any InvalidOperationException from cancellation is reported as a 409
                    // conflict.
                    return Results.Conflict(new { error = ex.Message });
                }
            })
            .RequireScreen("purchases")
            .RequirePermission("purchase.cancel")
            .WithName("CancelPurchase");

        // დოკუმენტის თანდართული ფაილი (CONTRACTS §5.4 C5) — schema v13.
        group.MapPut("/{id:guid}/attachment", async (Guid id, PurchaseAttachmentRequest body, HttpContext http, PurchaseService purchases, CancellationToken ct) =>
            {
                try
                {
                    // The file arrives as base64 text inside the JSON body and is handed to the
                    // service still encoded.
                    var doc = await purchases.SetAttachmentAsync(id, body.FileName, body.ContentBase64, OperatorOf(http), ct);
                    return doc is null ? Results.NotFound() : Results.Ok(doc);
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
            })
            .RequireScreen("purchases")
            .WithName("SetPurchaseAttachment");

        group.MapGet("/{id:guid}/attachment", async (Guid id, PurchaseService purchases, CancellationToken ct) =>
            {
                var attachment = await purchases.GetAttachmentAsync(id, ct);
                return attachment is null
                    ? Results.NotFound()
                    : Results.File(attachment.Content, attachment.ContentType, attachment.FileName);
            })
            .RequireScreen("purchases")
            .WithName("GetPurchaseAttachment");

        return app;
    }

    /// <summary>
    /// Yields null when there is no current session, and that null flows into the service as the
    /// operator id.
    /// </summary>
    private static Guid? OperatorOf(HttpContext http) => EndpointAccess.CurrentSession(http)?.Operator.Id;
}
