/*
 * Maps the HTTP routes for sales invoices and hands every piece of work to SalesInvoiceService, so
 * each handler only reads its input, calls one service method and turns the outcome into a status
 * code. The routes list, fetch, render a PDF, create an invoice directly, from a coupon or for a
 * till sale, record payment and cancel. Across handlers, a null from the service becomes 404,
 * ArgumentException becomes 400, and InvalidOperationException or DuplicateSalesInvoiceException
 * becomes 409. Creation routes that take a body fill a missing language from the till settings
 * before the service sees the request.
 */
using TelvoBex.Application.Setup;
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;
using TelvoBex.Persistence;

namespace TelvoBex.Features.SalesInvoices;

/// <summary>
/// Sales invoices — <see cref="SalesInvoiceKinds"/> for the shape. The whole group sits behind the
/// <c>sales-invoices</c> module and each route behind its screen; cancelling also needs <c>invoice.cancel</c>.
/// </summary>
public static class SalesInvoiceEndpoints
{
    public static IEndpointRouteBuilder MapSalesInvoiceEndpoints(this IEndpointRouteBuilder app)
    {
        // The module guard sits on the group, so it applies to every route mapped below in
        // addition to each route's own screen check.
        var group = app.MapGroup("/api/sales-invoices").WithTags("SalesInvoices").RequireModule("sales-invoices");

        // All query filters are optional and go to the service unchanged.
        EndpointAccess.RequireScreen(
            group.MapGet("", async (string? from, string? to, Guid? partnerId, Guid? couponId, SalesInvoiceService invoices, CancellationToken ct) =>
                Results.Ok(await invoices.ListAsync(from, to, partnerId, couponId, ct)))
                .WithName("ListSalesInvoices"), "invoices");

        EndpointAccess.RequireScreen(
            group.MapGet("/{id:guid}", async (Guid id, SalesInvoiceService invoices, CancellationToken ct) =>
            {
                var row = await invoices.GetAsync(id, ct);
                return row is null ? Results.NotFound() : Results.Ok(row);
            })
                .WithName("GetSalesInvoice"), "invoices");

        // Renders the stored invoice on every call rather than serving a saved file.
        EndpointAccess.RequireScreen(
            group.MapGet("/{id:guid}/pdf", async (Guid id, string? lang, Guid? template,
                    SalesInvoiceService invoices, IBusinessLogoStore logos,
                    Features.Documents.DocumentTemplateService templates, TelradorDbContext db, CancellationToken ct) =>
            {
                var row = await invoices.GetAsync(id, ct);
                if (row is null) return Results.NotFound();

                // A template in the query wins over the one saved on the invoice; with both null
                // the layout service is asked for the default.
                var layout = await templates.LayoutForAsync("sales-invoice", template ?? row.TemplateId, ct);
                var codes = await Documents.DocumentCodes.ForAsync(db, row, ct);

                var logo = await logos.ReadAsync(ct);
                // A blank or whitespace lang becomes null, which is the same as not passing one.
                var pdf = SalesInvoicePdf.Render(row, logo, string.IsNullOrWhiteSpace(lang) ? null : lang, layout, codes);
                // The download name is the printed invoice number, not the Guid.
                return Results.File(pdf, "application/pdf", row.Number + ".pdf");
            })
                .WithName("GetSalesInvoicePdf"), "invoices");

        EndpointAccess.RequireScreen(
            group.MapPost("", async (CreateSalesInvoiceRequest body, HttpContext http, SalesInvoiceService invoices, ITillSettingsService till, CancellationToken ct) =>
            {
                try
                {
                    // Not keyed → the till's language; the saved row keeps that language, so its PDF
                    // does not change because a setting does.
                    var request = body with { Language = body.Language ?? (await till.GetUiLanguageAsync(ct)).Language };

                    // The operator may be null when no session is present; the service receives it
                    // as is.
                    var created = await invoices.CreateAsync(request, OperatorOf(http), ct);
                    // 201 with a Location pointing at the GET-by-id route for the new row.
                    return Results.Created($"/api/sales-invoices/{created.Id}", created);
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
            })
                .WithName("CreateSalesInvoice"), "invoices");

        EndpointAccess.RequireScreen(
            group.MapPost("/from-coupon", async (SalesInvoiceFromCouponRequest body, HttpContext http, SalesInvoiceService invoices, ITillSettingsService till, CancellationToken ct) =>
            {
                try
                {
                    // Same language fallback as the plain create route.
                    var request = body with { Language = body.Language ?? (await till.GetUiLanguageAsync(ct)).Language };

                    var created = await invoices.FromCouponAsync(request, OperatorOf(http), ct);
                    return Results.Created($"/api/sales-invoices/{created.Id}", created);
                }
                catch (DuplicateSalesInvoiceException ex)
                {
                    // existingId lets the client open the invoice that already covers this sale
                    // instead of creating another.
                    return Results.Conflict(new { error = ex.Message, existingId = ex.ExistingId });
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
            })
                .WithName("CreateSalesInvoiceFromCoupon"), "invoices");

        // Unlike the other routes, this one is gated by the till screen and wrapped in ForbidAtk
        // on top of it.
        EndpointAccess.ForbidAtk(
            EndpointAccess.RequireScreen(
                group.MapPost("/for-till-sale", async (TillSaleInvoiceRequest body, HttpContext http, SalesInvoiceService invoices, ITillSettingsService till, CancellationToken ct) =>
                {
                    try
                    {
                        // The body has no language field here, so the till's current language is
                        // always used.
                        var language = (await till.GetUiLanguageAsync(ct)).Language;
                        // The operator comes from CurrentOperatorId rather than OperatorOf, the
                        // helper the other routes use.
                        var created = await invoices.ForTillSaleAsync(body, EndpointAccess.CurrentOperatorId(http), language, ct);
                        return Results.Created($"/api/sales-invoices/{created.Id}", created);
                    }
                    catch (DuplicateSalesInvoiceException ex)
                    {
                        return Results.Conflict(new { error = ex.Message, existingId = ex.ExistingId });
                    }
                    catch (ArgumentException ex)
                    {
                        return Results.BadRequest(new { error = ex.Message });
                    }
                })
                    .WithName("CreateSalesInvoiceForTillSale"), "till"));

        EndpointAccess.RequireScreen(
            group.MapPut("/{id:guid}/payment", async (Guid id, SalesInvoicePaymentRequest body, HttpContext http, SalesInvoiceService invoices, CancellationToken ct) =>
            {
                try
                {
                    var updated = await invoices.SetPaymentAsync(id, body, OperatorOf(http), ct);
                    // A null result means no invoice with this id.
                    return updated is null ? Results.NotFound() : Results.Ok(updated);
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
                catch (InvalidOperationException ex)
                {
                    return Results.Conflict(new { error = ex.Message });
                }
            })
                .WithName("SetSalesInvoicePayment"), "invoices");

        // Cancelling names a right of its own ("cancel invoice") on top of the screen, so a role that
        // may compose may still be denied Cancel — and the denial naming says which right it was.
        EndpointAccess.RequirePermission(
            EndpointAccess.RequireScreen(
                group.MapPost("/{id:guid}/cancel", async (Guid id, CancelSalesInvoiceRequest body, HttpContext http, SalesInvoiceService invoices, CancellationToken ct) =>
                {
                    try
                    {
                        // Only the reason goes to the service; the rest of the body is not read.
                        var cancelled = await invoices.CancelAsync(id, body.Reason, OperatorOf(http), ct);
                        return cancelled is null ? Results.NotFound() : Results.Ok(cancelled);
                    }
                    catch (ArgumentException ex)
                    {
                        return Results.BadRequest(new { error = ex.Message });
                    }
                    catch (InvalidOperationException ex)
                    {
                        return Results.Conflict(new { error = ex.Message });
                    }
                })
                    .WithName("CancelSalesInvoice"), "invoices"), "invoice.cancel");

        return app;
    }

    /// <summary>
    /// Yields null when there is no current session, so callers pass a nullable operator id.
    /// </summary>
    private static Guid? OperatorOf(HttpContext http) => EndpointAccess.CurrentSession(http)?.Operator.Id;
}
