/*
 * Registers the market HTTP API under one route group, along with the services its handlers use.
 * Each handler takes its injected service and passes on the request body. Calls that record who
 * acted also pass the signed-in operator's id. The handler then turns the service result into a
 * response: a null result becomes 404, and an ArgumentException from the service becomes 400 with
 * its message under "mesazh". Access is layered per route: an operator, an admin, or the
 * "articles" screen, plus the "article.price" permission for calls that apply, undo or cancel
 * price changes.
 */
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;
using TelvoBex.Infrastructure.Time;

namespace TelvoBex.Features.Market;

/// <summary>
/// Tregu — etiketa peshoreje, etiketat e rafit dhe ndryshimi i çmimeve.
/// </summary>
public static class MarketEndpoints
{
    public static IEndpointRouteBuilder MapMarketEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below inherits the "/api/market" prefix, the "Market" tag and the "market"
        // module requirement, so each route only adds its own access rule on top.
        var group = app.MapGroup("/api/market").WithTags("Market").RequireModule("market");

        // Formatet e etiketave të peshores.
        group.MapGet("/scale-formats", static async (MarketService market, CancellationToken ct) =>
            TypedResults.Ok(await market.FormatsAsync(ct))).RequireOperator().WithName("ScaleFormats");
        // Saving formats is limited to admins and passes the operator id, which is null when no
        // session is found. It catches ArgumentException inline instead of going through Run, but
        // returns the same { mesazh } 400 shape.
        group.MapPut("/scale-formats", static async (SetScaleFormatsRequest body, HttpContext http,
                MarketService market, CancellationToken ct) =>
            {
                try
                {
                    return Results.Ok(await market.SetFormatsAsync(
                        body.Formats, EndpointAccess.CurrentSession(http)?.Operator.Id, ct));
                }
                catch (ArgumentException ex) { return Results.BadRequest(new { mesazh = ex.Message }); }
            }).RequireAdmin().WithName("SetScaleFormats");

        // Lexon kodin e etiketës së peshores.
        group.MapPost("/scale-label", static async (ReadScaleLabelRequest body, MarketService market,
                CancellationToken ct) =>
            {
                // The ScaleLabelException catch comes first so that exception's own Code reaches
                // the client; any other ArgumentException is reported with kodi "scale_format".
                try
                {
                    var label = await market.ReadAsync(body.Code, body.Formats, ct);
                    // A null label becomes 404 with kodi "not_scale_code", so clients can tell a
                    // code that is not a scale label apart from a malformed one, which gets 400.
                    return label is null
                        ? Results.NotFound(new
                        {
                            mesazh = "Nuk është etiketë peshoreje.",
                            kodi = "not_scale_code",
                        })
                        : Results.Ok(label);
                }
                catch (ScaleLabelException ex) { return Results.BadRequest(new { mesazh = ex.Message, kodi = ex.Code }); }
                catch (ArgumentException ex) { return Results.BadRequest(new { mesazh = ex.Message, kodi = "scale_format" }); }
            }).RequireOperator().WithName("ReadScaleLabel");

        // Etiketat e rafit.
        group.MapGet("/shelf-labels", static async (string? show, ShelfLabelService labels, CancellationToken ct)
                => TypedResults.Ok(await labels.RowsAsync(show, ct)))
            .RequireScreen("articles").WithName("ShelfLabels");

        // The print call forwards the articles, destination, copy count and operator id, and wraps
        // the service result in an object under "printuar".
        group.MapPost("/shelf-labels/print", static async (PrintShelfLabelsRequest body, HttpContext http,
                ShelfLabelService labels, CancellationToken ct) =>
            await Run(async () => TypedResults.Ok(new
            {
                printuar = await labels.PrintAsync(body.ArticleIds, body.DestinationId,
                    body.Copies, OperatorOf(http), ct),
            }))).RequireScreen("articles").WithName("PrintShelfLabels");

        // This handler answers with a file download rather than JSON, but a service
        // ArgumentException still comes back as a JSON 400 through Run.
        group.MapPost("/shelf-labels/pdf", static async (ShelfLabelsPdfRequest body, HttpContext http,
                ShelfLabelService labels, ITelradorClock clock, CancellationToken ct) =>
            await Run(async () =>
            {
                var bytes = await labels.PdfAsync(body.ArticleIds, body.Sheet, body.Skip,
                    OperatorOf(http), ct);
                // The file name uses the store's local date from ITelradorClock rather than the
                // server's UTC, so a sheet printed just after midnight carries the local day.
                return TypedResults.File(bytes, "application/pdf",
                    $"etiketat-{clock.LocalNow:yyyy-MM-dd}.pdf");
            })).RequireScreen("articles").WithName("ShelfLabelsPdf");

        // This handler calls only MarkAsync and returns its result under "eMarketura"; nothing is
        // rendered or sent to a printer here.
        group.MapPost("/shelf-labels/mark", static async (MarkShelfLabelsRequest body, HttpContext http,
                ShelfLabelService labels, CancellationToken ct) =>
            await Run(async () => TypedResults.Ok(new
            {
                eMarketura = await labels.MarkAsync(body.ArticleIds, OperatorOf(http), ct),
            }))).RequireScreen("articles").WithName("MarkShelfLabels");

        // Ndryshimi i çmimeve.
        group.MapGet("/price-changes/articles", static async (PriceChangeService prices, CancellationToken ct)
                => TypedResults.Ok(await prices.ArticlesAsync(ct)))
            .RequireScreen("articles").WithName("PriceChangeArticles");

        // Preview takes the same request as apply but sends no operator id and needs no
        // "article.price" permission, so anyone with the articles screen can see the computed
        // result before applying.
        group.MapPost("/price-changes/preview", static async (PriceChangeRequest body, PriceChangeService prices,
                CancellationToken ct) =>
            await Run(async () => TypedResults.Ok(await prices.PreviewAsync(body.ArticleIds, body.Rule, ct))))
            .RequireScreen("articles").WithName("PreviewPriceChange");

        // StartsOn goes to ApplyAsync after the cancellation token, as its last argument.
        group.MapPost("/price-changes", static async (PriceChangeRequest body, HttpContext http,
                PriceChangeService prices, CancellationToken ct) =>
            await Run(async () => TypedResults.Ok(await prices.ApplyAsync(
                    body.ArticleIds, body.Rule, OperatorOf(http), ct, body.StartsOn))))
            .RequireScreen("articles").RequirePermission("article.price").WithName("ApplyPriceChange");

        group.MapGet("/price-changes", static async (PriceChangeService prices, CancellationToken ct)
                => TypedResults.Ok(await prices.BatchesAsync(ct)))
            .RequireScreen("articles").WithName("PriceChanges");

        // The guid route constraint means a non-guid id does not match this route at all; a
        // matching id whose undo result is null becomes 404.
        group.MapPost("/price-changes/{id:guid}/undo", static async (Guid id, HttpContext http,
                PriceChangeService prices, CancellationToken ct) =>
            await Run(async () =>
            {
                var result = await prices.UndoAsync(id, OperatorOf(http), ct);
                return result is null ? TypedResults.NotFound() : TypedResults.Ok(result);
            })).RequireScreen("articles").RequirePermission("article.price").WithName("UndoPriceChange");

        // Cancel calls CancelPlannedAsync, not UndoAsync, under the same permission and the same
        // 404-on-null rule.
        group.MapPost("/price-changes/{id:guid}/cancel", static async (Guid id, HttpContext http,
                PriceChangeService prices, CancellationToken ct) =>
            await Run(async () =>
            {
                var batch = await prices.CancelPlannedAsync(id, OperatorOf(http), ct);
                return batch is null ? TypedResults.NotFound() : TypedResults.Ok(batch);
            })).RequireScreen("articles").RequirePermission("article.price").WithName("CancelPlannedPriceChange");

        // Niše + marka e artikujve.
        group.MapGet("/article-info", static async (MarketArticleInfoService info, CancellationToken ct) =>
            TypedResults.Ok(await info.ListAsync(ct))).RequireOperator().WithName("MarketArticleInfo");

        group.MapGet("/brands", static async (MarketArticleInfoService info, CancellationToken ct) =>
            TypedResults.Ok(await info.BrandsAsync(ct))).RequireOperator().WithName("MarketBrands");

        // Setting article info needs the articles screen but not the price permission; the body
        // goes to the service whole, and a null row becomes 404.
        group.MapPut("/article-info/{articleId:guid}", static async (Guid articleId, SetMarketArticleInfoRequest body,
                HttpContext http, MarketArticleInfoService info, CancellationToken ct) =>
            await Run(async () =>
            {
                var row = await info.SetAsync(articleId, body, OperatorOf(http), ct);
                return row is null ? TypedResults.NotFound() : TypedResults.Ok(row);
            })).RequireScreen("articles").WithName("SetMarketArticleInfo");

        // Çmimet e propozuara nga fatura e blerjes.
        group.MapGet("/price-changes/from-purchase/{id:guid}",
            static async (Guid id, string? rounding, PurchasePriceService purchasePrices, CancellationToken ct) =>
            await Run(async () =>
            {
                // The optional rounding query value is passed through as given; null proposals for
                // the purchase id become 404.
                var proposals = await purchasePrices.ProposeAsync(id, rounding, ct);
                return proposals is null ? TypedResults.NotFound() : TypedResults.Ok(proposals);
            })).RequireScreen("articles").WithName("PurchasePriceProposals");

        // Applying purchase proposals changes prices, so it carries "article.price" like
        // ApplyPriceChange, while fetching the proposals does not.
        group.MapPost("/price-changes/from-purchase/{id:guid}",
            static async (Guid id, ApplyPurchasePricesRequest body, HttpContext http,
                PurchasePriceService purchasePrices, CancellationToken ct) =>
            await Run(async () =>
            {
                var batch = await purchasePrices.ApplyAsync(id, body, OperatorOf(http), ct);
                return batch is null ? TypedResults.NotFound() : TypedResults.Ok(batch);
            })).RequireScreen("articles").RequirePermission("article.price").WithName("ApplyPurchasePrices");

        return app;
    }

    /// <summary>
    /// Yields null when there is no current session, so every service receiving it must accept a
    /// missing operator.
    /// </summary>
    private static Guid? OperatorOf(HttpContext http) => EndpointAccess.CurrentSession(http)?.Operator.Id;

    /// <summary>
    /// Një ArgumentException nga shërbimi kthehet 400, jo 500.
    /// </summary>
    private static async Task<IResult> Run(Func<Task<IResult>> action)
    {
        // Only ArgumentException and types derived from it become 400; any other exception
        // propagates to the host's error handling.
        try { return await action(); }
        catch (ArgumentException ex) { return TypedResults.BadRequest(new { mesazh = ex.Message }); }
    }

    /// <summary>
    /// Each market service is scoped to a request, while the hosted service runs for the
    /// application's lifetime; this must be called before the handlers mapped in MapMarketFeatures
    /// can resolve their services.
    /// </summary>
    public static IServiceCollection AddMarketFeatures(this IServiceCollection services)
    {
        services.AddScoped<MarketService>();
        services.AddScoped<ShelfLabelService>();
        services.AddScoped<PriceChangeService>();
        services.AddScoped<PurchasePriceService>();
        services.AddScoped<MarketArticleInfoService>();
        services.AddHostedService<PlannedPricesHostedService>();
        return services;
    }

    /// <summary>
    /// Forwards to MapMarketEndpoints so the feature exposes a matching Add/Map pair.
    /// </summary>
    public static IEndpointRouteBuilder MapMarketFeatures(this IEndpointRouteBuilder app)
        => app.MapMarketEndpoints();
}
