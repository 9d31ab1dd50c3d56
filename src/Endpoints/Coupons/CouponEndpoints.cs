/*
 * Maps the operator-facing coupon API under /api/coupons: creating sale, cancel, return and
 * tax-block coupons, quoting a sale without creating one, listing and reading coupons, and
 * rendering, printing, emailing or requeueing an existing coupon's receipt. Each handler resolves
 * its services per request and hands the work to them. The endpoint layer only fills in the
 * operator id from the HTTP context and turns results and exceptions into HTTP responses. The four
 * create routes share Execute, which turns a returned CouponDto into 201 Created and each listed
 * exception type into its own status and JSON error body.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using TelvoBex.Application.Coupons;
using TelvoBex.Application.Email;
using TelvoBex.Application.Outbox;
using TelvoBex.Application.Permissions;
using TelvoBex.Application.Licensing;
using TelvoBex.Application.Receipts;
using TelvoBex.Application.Setup;
using TelvoBex.Endpoints.Security;
using TelvoBex.Infrastructure.Printing;

namespace TelvoBex.Endpoints.Coupons;

public static class CouponEndpoints
{
    public static RouteGroupBuilder MapCouponEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route mapped on this group inherits the RequireOperator convention and the Coupons
        // tag. Per-route calls such as ForbidAtk, RequireScreen and the permission checks are
        // added on top, and routes that omit them carry only the group's requirements.
        var group = app.MapGroup("/api/coupons")
            .RequireOperator()
            .WithTags("Coupons");

        // The operator id is never taken from the client: the with expression copies the posted
        // request and overwrites OperatorId with the value read from the HTTP context, so any
        // OperatorId in the JSON is discarded. The permission check receives the request type,
        // RequestPermissions.ForSale and a fixed list of permission names.
        group.MapPost("/sale", async (
            SaleRequest body,
            HttpContext http,
            ICouponService coupons,
            CancellationToken ct) => await Execute(() => coupons.SaleAsync(body with
            {
                OperatorId = http.CurrentOperatorId()
            }, ct)))
            .WithName("CreateSaleCoupon")
            .ForbidAtk()
            .RequireScreen("till")
            .RequirePermissionFor<SaleRequest>(RequestPermissions.ForSale,
                new[] { "sale.discount.line", "sale.discount.total", "sale.nostock", "coupon.exchange" });

        // Quote carries the same screen and permission calls as sale but does not stamp the
        // operator id and answers 200 rather than 201. Only ArgumentException (400) and
        // InvalidOperationException (409) are translated here, so any other exception escapes the
        // handler.
        group.MapPost("/quote", async (SaleRequest body, ICouponService coupons, CancellationToken ct) =>
            {
                try
                {
                    return Results.Ok(await coupons.QuoteAsync(body, ct));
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
            .WithName("QuoteSaleCoupon")
            .ForbidAtk()
            .RequireScreen("till")
            .RequirePermissionFor<SaleRequest>(RequestPermissions.ForSale,
                new[] { "sale.discount.line", "sale.discount.total", "sale.nostock", "coupon.exchange" });

        // Cancel goes through Execute with the operator id overwritten as in sale, and it needs
        // the single coupon.cancel permission.
        group.MapPost("/cancel", async ([FromBody] CancelRequest body, HttpContext http, ICouponService coupons, CancellationToken ct) =>
                await Execute(() => coupons.CancelAsync(body with
                {
                    OperatorId = http.CurrentOperatorId()
                }, ct)))
            .WithName("CreateCancelCoupon")
            .ForbidAtk()
            .RequireScreen("kuponet")
            .RequirePermission("coupon.cancel");

        // Return passes the request to RequestPermissions.ForReturn with coupon.return and
        // coupon.exchange as the candidate permissions.
        group.MapPost("/return", async ([FromBody] ReturnRequest body, HttpContext http, ICouponService coupons, CancellationToken ct) =>
                await Execute(() => coupons.ReturnAsync(body with
                {
                    OperatorId = http.CurrentOperatorId()
                }, ct)))
            .WithName("CreateReturnCoupon")
            .ForbidAtk()
            .RequireScreen("kuponet")
            .RequirePermissionFor<ReturnRequest>(RequestPermissions.ForReturn,
                new[] { "coupon.return", "coupon.exchange" });

        // Tax-block creation carries ForbidAtk and the blloku screen check but no permission call.
        group.MapPost("/tax-block", async (TaxBlockSaleRequest body, HttpContext http, ICouponService coupons, CancellationToken ct) =>
                await Execute(() => coupons.TaxBlockSaleAsync(body with
                {
                    OperatorId = http.CurrentOperatorId()
                }, ct)))
            .WithName("CreateTaxBlockCoupon")
            .ForbidAtk()
            .RequireScreen("blloku");

        // When the query string omits take, it defaults to 50; otherwise it is passed to the
        // service unchanged, so ?take=5 asks for 5 rows.
        group.MapGet("/tax-block", async (int? take, ICouponService coupons, CancellationToken ct) =>
                Results.Ok(await coupons.ListTaxBlockAsync(take ?? 50, ct)))
            .WithName("ListTaxBlockCoupons")
            .ForbidAtk();

        // Recent listing defaults to 20 rows and, unlike the tax-block list, has no ForbidAtk
        // call.
        group.MapGet("/recent", async (int? take, ICouponService coupons, CancellationToken ct) =>
            Results.Ok(await coupons.ListAsync(take ?? 20, ct)))
            .WithName("ListRecentCoupons");

        group.MapGet("/{id:guid}/receipt", async (Guid id, bool? copy, IReceiptService receipts, CancellationToken ct) =>
        {
            // copy defaults to false when absent, and a null document from the receipt service
            // becomes 404.
            var doc = await receipts.GetAsync(id, copy ?? false, ct);
            return doc is null ? Results.NotFound() : Results.Ok(doc);
        })
        .WithName("GetCouponReceipt");

        group.MapGet("/{id:guid}/qr.png", async (Guid id, IReceiptService receipts, CancellationToken ct) =>
        {
            // The QR image is returned as raw PNG bytes, or 404 when the service yields null.
            var png = await receipts.GetQrPngAsync(id, ct);
            return png is null ? Results.NotFound() : Results.File(png, "image/png");
        })
        .WithName("GetCouponQrPng");

        group.MapGet("/{id:guid}/preview", async (
            Guid id,
            bool? copy,
            bool? print,
            bool? embed,
            IReceiptService receipts,
            IWebHostEnvironment env,
            IBusinessLogoStore businessLogos,
            CancellationToken ct) =>
        {
            // Builds the same kind of HTML page as the public coupon route, but exposes print and
            // embed as query flags (both default false) and passes no PDF link.
            var doc = await receipts.GetAsync(id, copy ?? false, ct);
            if (doc is null) return Results.NotFound();
            string? qrB64 = null;
            // A blank QR payload leaves qrB64 null, so the page is rendered without a QR image
            // instead of failing.
            if (!string.IsNullOrWhiteSpace(doc.QrPayload))
                qrB64 = Convert.ToBase64String(QrPng.FromPayload(doc.QrPayload, 6));
            var logos = await ReceiptLogoAssets.LoadForEmailAsync(env, businessLogos, ct);
            var html = ReceiptHtml.Render(doc, qrBase64: qrB64,
                fiscalLogoBase64: logos.FiscalBase64,
                autoPrint: print ?? false, fiscalLogoMime: logos.FiscalMime,
                businessLogoBase64: logos.BusinessBase64, businessLogoMime: "image/png",
                embedLogos: embed ?? false);
            return Results.Content(html, "text/html; charset=utf-8");
        })
        .WithName("PreviewCoupon");

        group.MapPost("/{id:guid}/print", async (
            Guid id,
            bool? copy,
            IReceiptService receipts,
            IReceiptPrinter printer,
            CancellationToken ct) =>
        {
            // The receipt is looked up before printing so an unknown id gives 404 without touching
            // the printer.
            var doc = await receipts.GetAsync(id, copy ?? false, ct);
            if (doc is null) return Results.NotFound();
            try
            {
                return Results.Ok(await printer.PrintAsync(doc, ct));
            }
            catch (Exception ex)
            {
                // Every exception thrown while printing, of any type, is turned into a response by
                // PrinterErrors.Unavailable.
                return PrinterErrors.Unavailable(ex);
            }
        })
        .WithName("PrintCoupon");

        group.MapPost("/{id:guid}/email", async (
                Guid id,
                SendCouponEmailRequest? body,
                IEmailService email,
                CancellationToken ct) =>
            {
                try
                {
                    var result = await email.SendCouponAsync(
                        id,
                        body ?? new SendCouponEmailRequest("", false),
                        ct);
                    return Results.Ok(result);
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
                catch (KeyNotFoundException)
                {
                    return Results.NotFound();
                }
                catch (Exception ex) when (ex is InvalidOperationException or IOException or System.Net.Sockets.SocketException)
                {
                    // InvalidOperationException, IOException and SocketException are reported as
                    // 503. Other exception types are not caught here and propagate.
                    return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status503ServiceUnavailable);
                }
            })
            .WithName("EmailCoupon")
            .ForbidAtk();

        group.MapGet("/{id:guid}", async (Guid id, ICouponService coupons, CancellationToken ct) =>
        {
            var hit = await coupons.GetAsync(id, ct);
            // Serves the path that the Location header from Execute points at. A null from the
            // service becomes 404.
            return hit is null ? Results.NotFound() : Results.Ok(hit);
        })
        .WithName("GetCoupon");

        group.MapPost("/{id:guid}/resend", async (Guid id, HttpContext http, IOutboxService outbox, CancellationToken ct) =>
        {
            try
            {
                // Requeue maps ArgumentException to 404 rather than the 400 used elsewhere, and
                // InvalidOperationException to 409. The operator id again comes from the HTTP
                // context.
                return Results.Ok(await outbox.RequeueAsync(id, http.CurrentOperatorId(), ct));
            }
            catch (ArgumentException ex)
            {
                return Results.NotFound(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status409Conflict);
            }
        })
        .WithName("ResendCoupon")
        .ForbidAtk();

        return group;
    }

    /// <summary>
    /// Catch clauses are tried top to bottom, so the final Exception clause takes whatever the
    /// earlier ones did not. Subtypes such as ArgumentNullException land in 400, and unlisted types
    /// such as KeyNotFoundException fall through to 500 with their message in the body.
    /// </summary>
    private static async Task<IResult> Execute(Func<Task<CouponDto>> action)
    {
        try
        {
            var dto = await action();
            // On success the Location header is /api/coupons/{id}, the template served by
            // GetCoupon.
            return Results.Created($"/api/coupons/{dto.Id}", dto);
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
        catch (UnauthorizedAccessException ex)
        {
            return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status401Unauthorized);
        }
        catch (LicenseBlockedException ex)
        {
            // The license state is sent as its enum member name via ToString, next to the fixed
            // code license_blocked, with status 403.
            return Results.Json(
                new { error = ex.Message, code = "license_blocked", state = ex.Status.State.ToString() },
                statusCode: StatusCodes.Status403Forbidden);
        }
        catch (AtkRejectedException ex)
        {
            // Unlike the other errors, this 502 body carries the coupon id, number, ATK status and
            // reason taken from the exception.
            return Results.Json(
                new
                {
                    error = ex.Message,
                    code = "AtkRejected",
                    couponId = ex.CouponId,
                    couponNumber = ex.CouponNumber,
                    atkStatus = ex.AtkStatus,
                    reason = ex.Reason
                },
                statusCode: StatusCodes.Status502BadGateway);
        }
        catch (InvalidOperationException ex)
        {
            return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status409Conflict);
        }
        catch (Exception ex)
        {
            return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }
}
