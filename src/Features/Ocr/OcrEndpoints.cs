using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using TelvoBex.Cloud;
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;

namespace TelvoBex.Features.Ocr;

/// <summary>
/// OCR routes: the free local layer (invoice reading from a picture),
/// the store's WAN consent gate, and the personal-AI pause. Module
/// access still belongs to the core's modules (<c>purchases</c>).
/// </summary>
public static class OcrEndpoints
{
    public static IEndpointRouteBuilder MapOcrEndpoints(this IEndpointRouteBuilder app)
    {
        // Status is read on the procurement screen: available to the
        // user of that screen.
        app.MapGet("/api/ocr/status",
                async (OcrService ocr, CancellationToken ct)
                    => Results.Ok(await ocr.StatusAsync(ct)))
            .WithName("OcrStatus")
            .WithTags("Ocr")
            .RequireScreen("purchases");

        // Settings stay admin-only, behind the `ocr` module.
        var ocr = app.MapGroup("/api/ocr").WithTags("Ocr").RequireModule("ocr");
        // The operator id may be null when no session is resolved; it is passed through as is
        // rather than rejected here.
        ocr.MapPut("/consent",
                async (OcrConsentRequest body, HttpContext http, OcrService svc,
                    CancellationToken ct)
                    => Results.Ok(await svc.SetConsentAsync(
                        body.Granted, EndpointAccess.CurrentSession(http)?.Operator.Id, ct)))
            .WithName("SetOcrConsent")
            .RequireAdmin();

        ocr.MapPut("/ai",
                async (OcrAiRequest body, HttpContext http, OcrService svc,
                    CancellationToken ct)
                    => Results.Ok(await svc.SetAiEnabledAsync(
                        body.Enabled, EndpointAccess.CurrentSession(http)?.Operator.Id, ct)))
            .WithName("SetOcrAi")
            .RequireAdmin();

        // Reading an invoice from a picture: the user who imports is on
        // the procurement screen. Unreadable input is a 400, an
        // unavailable reader a 503.
        var read = app.MapGroup("/api/purchases/read-invoice")
            .WithTags("Ocr")
            .RequireModule("purchases");
        // The invoice route keeps its own handler rather than MapRead, but the error envelope is
        // the same: bad base64 is 400, OcrUnavailableException is 503 with code ocr_unavailable,
        // and ArgumentException is 400.
        read.MapPost(
                "",
                async (OcrReadRequest body, HttpContext http, OcrService svc,
                    CancellationToken ct) =>
                {
                    byte[] bytes;
                    // A null ContentBase64 decodes as an empty string into zero bytes rather than
                    // failing here; rejecting empty content is left to the service.
                    try { bytes = Convert.FromBase64String(body.ContentBase64 ?? ""); }
                    catch (FormatException)
                    {
                        return Results.BadRequest(new
                        {
                            error = "Dokumenti nuk u lexua.",
                        });
                    }
                    try
                    {
                        return Results.Ok(await svc.ReadPurchaseInvoiceAsync(
                            bytes, body.Mode,
                            EndpointAccess.CurrentSession(http)?.Operator.Id, ct));
                    }
                    catch (OcrUnavailableException exc)
                    {
                        // The 503 body carries a stable code so the client can tell an unavailable
                        // reader apart from a bad document.
                        return Results.Json(
                            new { error = exc.Message, code = "ocr_unavailable" },
                            statusCode: StatusCodes.Status503ServiceUnavailable);
                    }
                    catch (ArgumentException exc)
                    {
                        return Results.BadRequest(new { error = exc.Message });
                    }
                })
            .WithName("ReadPurchaseInvoice")
            .RequireScreen("purchases");

        // Remember the store's own item codes once the operator has
        // accepted the draft: every "OCR line → article" choice becomes
        // a mapping for that supplier, and the next invoice matches by
        // itself.
        read.MapPost(
                "/mappings",
                async (OcrRememberRequest body, OcrService svc,
                    CancellationToken ct) =>
                {
                    // ArgumentException from the service becomes a 400 with its message; other
                    // exceptions are not caught here.
                    try
                    {
                        return Results.Ok(new
                        {
                            saved = await svc.RememberAsync(body, ct),
                        });
                    }
                    catch (ArgumentException exc)
                    {
                        return Results.BadRequest(new { error = exc.Message });
                    }
                })
            .WithName("RememberOcrLines")
            .RequireScreen("purchases");

        // Partners and stock name the module they need (`partners`,
        // `stock`); the article list is gated by its screen only.
        MapRead<PartnerDocDraft>(
            app.MapGroup("/api/partners/read-document")
                .RequireModule("partners"),
            "ReadPartnerDocument", "partners",
            (ocr, bytes, mode, op, ct) => ocr.ReadPartnerAsync(bytes, mode, op, ct));

        // The article list has no RequireModule, unlike partners and stock, so only the articles
        // screen gates it.
        MapRead<ArticleListDraft>(
            app.MapGroup("/api/catalog/articles/read-list"),
            "ReadArticleList", "articles",
            (ocr, bytes, mode, op, ct) => ocr.ReadArticleListAsync(bytes, mode, op, ct));

        MapRead<CountSheetDraft>(
            app.MapGroup("/api/stock/read-count-sheet")
                .RequireModule("stock"),
            "ReadCountSheet", "stock",
            (ocr, bytes, mode, op, ct) => ocr.ReadCountSheetAsync(bytes, mode, op, ct));

        return app;
    }

    /// <summary>
    /// One read-from-picture endpoint per document module: same
    /// envelope, same consent behaviour, only the parser and the module
    /// gate differ.
    /// </summary>
    private static void MapRead<T>(
        RouteGroupBuilder group, string name, string screen,
        Func<OcrService, byte[], string, Guid?, CancellationToken, Task<T>> read)
    {
        // Tags are set on the group before MapPost, so they apply to everything mapped in that
        // group.
        group.WithTags("Ocr").MapPost(
                "",
                async (OcrReadRequest body, HttpContext http, OcrService svc,
                    CancellationToken ct) =>
                {
                    byte[] bytes;
                    // Decoding matches the invoice route, so every read endpoint answers bad input
                    // with the same 400 body.
                    try { bytes = Convert.FromBase64String(body.ContentBase64 ?? ""); }
                    catch (FormatException)
                    {
                        return Results.BadRequest(new
                        {
                            error = "Dokumenti nuk u lexua.",
                        });
                    }
                    try
                    {
                        // The read delegate is the only thing that differs between document types;
                        // the envelope, consent and operator id handling stay shared.
                        return Results.Ok(await read(
                            svc, bytes, body.Mode,
                            EndpointAccess.CurrentSession(http)?.Operator.Id, ct));
                    }
                    catch (OcrUnavailableException exc)
                    {
                        return Results.Json(
                            new { error = exc.Message, code = "ocr_unavailable" },
                            statusCode: StatusCodes.Status503ServiceUnavailable);
                    }
                    catch (ArgumentException exc)
                    {
                        return Results.BadRequest(new { error = exc.Message });
                    }
                })
            .WithName(name)
            .RequireScreen(screen);
    }

    /// <summary>
    /// Registers the service and the OCR clients. Called from
    /// <c>Program.cs</c>'s plugin registration point:
    /// <c>builder.Services.AddOcrFeatures()</c>.
    /// </summary>
    public static IServiceCollection AddOcrFeatures(this IServiceCollection services)
    {
        // Scoped, so each request gets its own OcrService to match the per-request database
        // context and session.
        services.AddScoped<OcrService>();

        // Free layer: Tesseract in-process through the library, with the
        // CLI as the fallback recognizer.
        services.AddSingleton<TesseractLibraryRecognizer>();
        services.AddSingleton<TesseractCliRecognizer>();
        // Recognizers are passed in this order: the in-process library first, then the CLI as the
        // fallback.
        services.AddSingleton(sp => new LocalTextRecognizer(
            [
                sp.GetRequiredService<TesseractLibraryRecognizer>(),
                sp.GetRequiredService<TesseractCliRecognizer>(),
            ]));
        services.AddSingleton<ILocalInvoiceReader, LocalInvoiceReader>();
        services.AddHostedService<LocalOcrCheck>();

        // Paid tier (OCP): same base URL as the licence client, two and
        // a half minutes to cover a full OCP request.
        services.AddHttpClient<ICloudOcrClient, CloudOcrClient>((sp, client) =>
        {
            var options = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<CloudOptions>>().Value;
            // An empty or whitespace BaseUrl falls back to a loopback address; otherwise a
            // trailing slash is trimmed so exactly one is added below.
            var baseUrl = string.IsNullOrWhiteSpace(options.BaseUrl)
                ? "http://127.0.0.1:5100"
                : options.BaseUrl.TrimEnd('/');
            // The base address ends in a slash so relative request paths append to it instead of
            // replacing its last segment.
            client.BaseAddress = new Uri(baseUrl + "/");
            // 150 seconds is two and a half minutes, chosen to cover one full OCP request, well
            // beyond HttpClient's default of 100 seconds.
            client.Timeout = TimeSpan.FromSeconds(150);
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        }).RemoveAllLoggers();

        return services;
    }

    /// <remarks>
    /// Named after the uniform plugin hook the core's <c>Program.cs</c>
    /// calls (<c>.MapOcrFeatures()</c>).
    /// </remarks>
    public static IEndpointRouteBuilder MapOcrFeatures(this IEndpointRouteBuilder app)
        => app.MapOcrEndpoints();
}
