using Microsoft.EntityFrameworkCore;
using TelvoBex.Application.Setup;
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;
using TelvoBex.Features.SalesInvoices;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Documents;

// The layouts the operator creates and edits: named editor views over the one
// sales-invoice shape. List for the picker, the three layout edits, preview, and
// — on screens permission — the partner's standing choice.
public static class DocumentTemplateEndpoints
{
    public static IEndpointRouteBuilder MapDocumentTemplateEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/document-templates")
            .WithTags("Documents")
            // Off, the whole feature is absent: no list to open, no builder to
            // save into. Preview too — it draws through the same layout.
            .RequireModule("sales-invoices");

        // The picker's list. Kind narrows it to one document.
        group.MapGet("", async (string? kind, DocumentTemplateService templates, CancellationToken ct) =>
                Results.Ok(await templates.ListAsync(kind, ct)))
            .WithName("DocumentTemplates").RequireOperator();

        group.MapGet("/{id:guid}", async (Guid id, DocumentTemplateService templates, CancellationToken ct) =>
                await templates.GetAsync(id, ct) is { } t ? Results.Ok(t) : Results.NotFound())
            .WithName("DocumentTemplate").RequireOperator();

        // Admin only; the service is told whether the invoice designer module is on.
        group.MapPost("", async (SaveDocumentTemplateRequest body, HttpContext http,
                DocumentTemplateService templates, ModuleState modules, CancellationToken ct) => await Run(async () =>
            Results.Ok(await templates.CreateAsync(body, Operator(http), ct,
                await modules.IsOnAsync("invoice-designer", ct)))))
            .WithName("CreateDocumentTemplate").RequireAdmin();

        // A missing template answers 404; validation thrown inside the service answers 400 through
        // Run.
        group.MapPut("/{id:guid}", async (Guid id, SaveDocumentTemplateRequest body, HttpContext http,
                DocumentTemplateService templates, ModuleState modules, CancellationToken ct) => await Run(async () =>
            await templates.UpdateAsync(id, body, Operator(http), ct,
                    await modules.IsOnAsync("invoice-designer", ct))
                is { } t ? Results.Ok(t) : Results.NotFound()))
            .WithName("UpdateDocumentTemplate").RequireAdmin();

        group.MapDelete("/{id:guid}", async (Guid id, HttpContext http,
                DocumentTemplateService templates, CancellationToken ct) => await Run(async () =>
            await templates.ArchiveAsync(id, Operator(http), ct) ? Results.NoContent() : Results.NotFound()))
            .WithName("ArchiveDocumentTemplate").RequireAdmin();

        // Gated by the partners screen rather than admin, so an operator who edits partners can
        // set this without designer rights. A null template id is passed through as is.
        group.MapPut("/partners/{partnerId:guid}", async (Guid partnerId, PartnerTemplateRequest body,
                HttpContext http, DocumentTemplateService templates, CancellationToken ct) => await Run(async () =>
            await templates.SetPartnerTemplateAsync(partnerId, body.TemplateId, Operator(http), ct)
                ? Results.NoContent() : Results.NotFound()))
            .WithName("SetPartnerDocumentTemplate").RequireScreen("partners");

        // Language and layout come from the request body, not from a saved template, so an unsaved
        // edit can be previewed.
        group.MapPost("/preview", async (PreviewDocumentRequest body, SalesInvoiceService invoices,
            IBusinessLogoStore logos, TelradorDbContext db, ITelradorClock clock, CancellationToken ct) =>
        {
            // An unknown or missing invoice id does not fail the request; it falls through to the
            // sample invoice, so a preview always has something to draw.
            var invoice = body.InvoiceId is { } id
                ? await invoices.GetAsync(id, ct)
                : null;
            // With no business row, FirstOrDefaultAsync gives null and the sample is built from
            // that; the clock's local time dates it.
            invoice ??= SampleInvoice.For(
                await db.Businesses.AsNoTracking().FirstOrDefaultAsync(ct), clock.LocalNow);

            // The invoice's article ids, mapped to the account's article codes,
            // so the preview shows a code on its item lines.
            var codes = await DocumentCodes.ForAsync(db, invoice, ct);

            var logo = await logos.ReadAsync(ct);
            // Any format other than exactly "png", including null or "PNG", gets the PDF.
            return body.Format == "png"
                ? Results.File(
                    SalesInvoicePdf.RenderFirstPagePng(invoice, logo, body.Language, body.Layout, codes),
                    "image/png")
                : Results.File(
                    SalesInvoicePdf.Render(invoice, logo, body.Language, body.Layout, codes),
                    "application/pdf", "parapamja.pdf");
        })
        .WithName("PreviewDocumentTemplate").RequireAdmin();

        return app;
    }

    /// <summary>
    /// Null when there is no session; the service receives the null as is.
    /// </summary>
    internal static Guid? Operator(HttpContext http) => EndpointAccess.CurrentSession(http)?.Operator.Id;

    // The service's validation answers as a 400 the operator can read, not a
    // swallowed 500 — a bad layout should say what is wrong.
    internal static async Task<IResult> Run(Func<Task<IResult>> action)
    {
        // Only ArgumentException becomes a 400; any other exception still propagates as a server
        // error.
        try { return await action(); }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
    }
}
