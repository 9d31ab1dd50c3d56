/*
 * Maps the /api/printer routes: status, settings and paper reads and writes, receipt template
 * listing, HTML preview and printing, and a test print. Catalog writes turn ArgumentException into
 * a 400 with an error message. Print calls turn any exception into the PrinterErrors.Unavailable
 * result. Unlike the outbox and report groups, authorization is set on each route, not on the
 * group: settings and paper writes use RequireAdminWhenReady and every other route uses
 * RequireOperatorWhenReady.
 */
using TelvoBex.Application.Receipts;
using TelvoBex.Application.Setup;
using TelvoBex.Endpoints.Security;
using TelvoBex.Infrastructure.Printing;

namespace TelvoBex.Endpoints.Printer;

/// <summary>
/// Printeri termik: gjendja, cilësimet, letra, shabllonet e kuponit dhe shtypja provë.
/// </summary>
public static class PrinterEndpoints
{
    public static RouteGroupBuilder MapPrinterEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/printer").WithTags("Printer");

        group.MapGet("/status", (IReceiptPrinter printer) => Results.Ok(printer.GetStatus()))
            .WithName("PrinterStatus")
            .RequireOperatorWhenReady();

        group.MapGet("/settings", (IPrinterCatalog catalog) => Results.Ok(catalog.GetSettings()))
            .WithName("PrinterSettings")
            .RequireOperatorWhenReady();

        group.MapPut("/settings", async (UpsertPrinterSettingsRequest body, IPrinterCatalog catalog, CancellationToken ct) =>
            {
                // SelectedId and PaperWidthMm are passed together, and validation happens inside
                // the catalog. Only its ArgumentException becomes a 400; any other exception
                // propagates.
                try { return Results.Ok(await catalog.SelectAsync(body.SelectedId, body.PaperWidthMm, ct)); }
                catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
            })
            .WithName("UpsertPrinterSettings")
            .RequireAdminWhenReady();

        group.MapPut("/paper", async (UpsertPrinterPaperRequest body, IPrinterCatalog catalog, CancellationToken ct) =>
            {
                try { return Results.Ok(await catalog.SetPaperAsync(body.PaperWidthMm, ct)); }
                catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
            })
            // Vetëm gjerësia e letrës termike, pa zgjedhur printer.
            // Lejohet para shtrëngimit, si përzgjedhja e printerit.
            .WithName("UpsertPrinterPaper")
            .RequireAdminWhenReady();

        group.MapGet("/templates", () => Results.Ok(TelradorReceiptTemplates.List))
            .WithName("PrinterTemplates")
            .RequireOperatorWhenReady();

        // Renders the template to HTML instead of printing it. An unknown id gives a bare 404 with
        // no body.
        group.MapGet("/templates/{id}/preview", async (string id, IWebHostEnvironment env, IBusinessLogoStore businessLogos, CancellationToken ct) =>
            {
                var doc = TelradorReceiptTemplates.Get(id);
                if (doc is null) return Results.NotFound();
                string? qrB64 = null;
                // The QR image is built only when the template has a non-blank payload, at 6
                // pixels per module. Otherwise null goes to the renderer.
                if (!string.IsNullOrWhiteSpace(doc.QrPayload))
                    qrB64 = Convert.ToBase64String(QrPng.FromPayload(doc.QrPayload, pixelsPerModule: 6));
                // Logos come from the email loader, so the preview carries the fiscal logo with
                // its MIME type and the business logo without one.
                var logos = await ReceiptLogoAssets.LoadForEmailAsync(env, businessLogos, ct);
                var html = ReceiptHtml.Render(
                    doc, qrB64,
                    fiscalLogoBase64: logos.FiscalBase64, fiscalLogoMime: logos.FiscalMime,
                    businessLogoBase64: logos.BusinessBase64);
                return Results.Content(html, "text/html; charset=utf-8");
            })
            .WithName("PreviewPrinterTemplate")
            .RequireOperatorWhenReady();

        // Unlike preview, the 404 here carries an error body. A print failure of any exception
        // type maps to PrinterErrors.Unavailable instead of escaping the handler.
        group.MapPost("/templates/{id}", async (string id, IReceiptPrinter printer, CancellationToken ct) =>
            {
                var doc = TelradorReceiptTemplates.Get(id);
                if (doc is null) return Results.NotFound(new { error = $"Shablloni '{id}' nuk ekziston." });
                try { return Results.Ok(await printer.PrintAsync(doc, ct)); }
                catch (Exception ex) { return PrinterErrors.Unavailable(ex); }
            })
            .WithName("PrintPrinterTemplate")
            .RequireOperatorWhenReady();

        group.MapPost("/test", async (IReceiptPrinter printer, CancellationToken ct) =>
            {
                try { return Results.Ok(await printer.PrintTestAsync(ct)); }
                catch (Exception ex) { return PrinterErrors.Unavailable(ex); }
            })
            .WithName("PrinterTest")
            .RequireOperatorWhenReady();

        return group;
    }
}
