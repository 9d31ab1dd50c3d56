/*
 * Registers the accounting module's services and maps its HTTP routes, along with the route groups
 * of the other features the host wires through here. AddAccountingFeatures binds the "Accounting"
 * options section and registers the setup service, the coupon reader, the TELRADOR link client,
 * its named HTTP client, the importer, the link service and a hosted background service. The
 * endpoint handlers then receive these services through parameter injection. The status route
 * builds a single JSON object from the link state, the enabled modules, table counts, license
 * evaluation and clock data. Setup and link handlers turn expected exceptions into 400 or 409
 * responses, and the coupon reader maps stored coupons and their child rows to DTOs.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelvoBex.Endpoints.Security;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TelvoBex.Application.Coupons;
using TelvoBex.Application.Licensing;
using TelvoBex.Endpoints;
using TelvoBex.Endpoints.Auth;
using TelvoBex.Endpoints.Catalog;
using TelvoBex.Endpoints.Reports;
using TelvoBex.Features.Accounting.TelradorLink;
using TelvoBex.Hosting;
using TelvoBex.Endpoints.Setup;
using TelvoBex.Features.Catalog;
using TelvoBex.Features.Reports;
using TelvoBex.Features.Documents;
using TelvoBex.Features.Ocr;
using TelvoBex.Features.BankAccounts;
using TelvoBex.Features.Partners;
using TelvoBex.Features.Stock;
using TelvoBex.Features.Modules;
using TelvoBex.Features.PurchaseBook;
using TelvoBex.Features.Purchases;
using TelvoBex.Features.SalesBook;
using TelvoBex.Features.SalesInvoices;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Accounting;

/// <summary>
/// Moduli Accounting: regjistrimi i shërbimeve (DI, klient TELRADOR, hosted service) dhe i endpoint-eve.
/// </summary>
public static class AccountingFeatures
{
    /// <summary>
    /// Returns the same collection so the call can be chained in startup code, and nothing here is
    /// resolved yet.
    /// </summary>
    public static IServiceCollection AddAccountingFeatures(this IServiceCollection services, IConfiguration configuration)
    {
        // Të gjitha cilësimet e modulit nën seksionin «Accounting» të appsettings
        services.Configure<AccountingOptions>(configuration.GetSection("Accounting"));

        // The coupon reader is scoped because it holds a TelradorDbContext from its primary
        // constructor, so each request scope gets its own reader and context.
        services.AddScoped<AccountingSetupService>();
        services.AddScoped<AccountingCouponReader>();

        // TelradorLinkClient is a singleton, while the importer and link service are scoped per request
        // or scope.
        services.AddSingleton<TelradorLinkClient>();
        // The "telrador-link" named client times out after 20 seconds, and its HTTP logging is removed.
        services.AddHttpClient("telrador-link", static client => client.Timeout = TimeSpan.FromSeconds(20))
            .RemoveAllLoggers();

        // The importer and link service are scoped, while the hosted service registered below
        // lives for the whole application lifetime, as all hosted services do.
        services.AddScoped<TelradorImporter>();
        services.AddScoped<TelradorLinkService>();
        services.AddHostedService<TelradorLinkHostedService>();

        return services;
    }

    /// <summary>
    /// Calls each feature's mapping extension once on the same app and returns it for chaining, so
    /// a new feature's routes only appear once its Map call is added to this list.
    /// </summary>
    public static WebApplication MapAccountingEndpoints(this WebApplication app)
    {
        app.MapHealthEndpoints();
        app.MapAccountingOwnEndpoints();
        app.MapSetupEndpoints();
        app.MapCatalogEndpoints();
        app.MapCatalogFeatures();
        app.MapPartnerFeatures();
        app.MapStockFeatures();
        app.MapPurchaseFeatures();
        app.MapSalesInvoiceFeatures();
        app.MapBankAccountFeatures();
        app.MapSalesBookFeatures();
        app.MapPurchaseBookFeatures();
        app.MapModuleFeatures();
        app.MapOcrFeatures();
        app.MapDocumentFeatures();
        app.MapReportBuilderEndpoints();
        app.MapAuthEndpoints();
        app.MapReportEndpoints();
        return app;
    }

    /// <summary>Endpoint-et e modulit Accounting: statusi, konfigurimi (biznesi, TelradorLink) dhe kuponat e importuar.</summary>
    private static void MapAccountingOwnEndpoints(this WebApplication app)
    {
        // Unlike the business and link routes, this handler has no RequireAdmin or RequireOperator
        // call. Every parameter except the cancellation token is resolved from DI, and the token
        // is bound to the request's abort signal.
        app.MapGet("/api/status", async (TelradorDbContext db, ILicenseService license, AgentProfile profile,
                ModuleState modules, TelradorLinkService link, ITelradorClock clock, CancellationToken ct) =>
        {
            // The link state is read once and feeds the whole telrador block. Link counts as configured
            // only when a PIN exists and the platform URL is non-empty.
            var linkState = await link.GetAsync(ct);
            // Only the enabled entries of this list are used, reduced to their keys for
            // moduleCodes.
            var moduleList = await modules.GetAsync(ct);
            // Many fields here are fixed literals (false, null, 0, "None", ok = true), so they
            // never reflect runtime state in this handler. The six CountAsync calls are awaited
            // one after another on the same DbContext, which EF Core requires because a context
            // does not allow concurrent queries. For example, if HasPin is true but TelradorUrl is
            // "", telrador.configured is false.
            return Results.Ok(new
            {
                app = profile.ServiceName,
                version = AppInfo.Version,
                profile = profile.Name,
                state = new
                {
                    configured = false,
                    authorized = false,
                    isOffline = false,
                    lastSeenAt = (DateTimeOffset?)null,
                    pendingCount = (int?)null
                },
                terminal = new
                {
                    source = "None",
                    code = (string?)null,
                    valid = false,
                    length = 0,
                    error = (string?)null
                },
                fiscalAuthorized = false,
                offline = new
                {
                    isOffline = false
                },
                vat = new TelvoBex.Application.Setup.VatStatusDto(0, false, null),
                salesCount = 0,
                lastReceipt = (object?)null,
                tat = new
                {
                    ok = true,
                    noticeKind = (string?)null,
                    errMessage = (string?)null,
                    payload = (object?)null,
                    telradorStatus = (object?)null
                },
                counts = new
                {
                    businesses = await db.Businesses.CountAsync(ct),
                    articles = await db.Articles.CountAsync(ct),
                    coupons = await db.Coupons.CountAsync(ct),
                    vatRates = await db.VatRates.CountAsync(ct),
                    units = await db.UnitsOfMeasure.CountAsync(ct),
                    categories = await db.Categories.CountAsync(ct)
                },
                license = license.Evaluate(),
                printersOnly = false,
                pfr = new
                {
                    registered = false,
                    imbNo = (string?)null,
                    verified = false,
                    businessName = (string?)null
                },
                moduleCodes = moduleList.Modules.Where(m => m.Enabled).Select(m => m.Key).ToList(),
                telrador = new
                {
                    configured = linkState.HasPin && !string.IsNullOrEmpty(linkState.TelradorUrl),
                    lastSyncAt = linkState.LastSyncAt,
                    lastError = linkState.LastError
                },
                clock = HealthEndpoints.ClockPayload(clock)
            });
        })
        .WithTags("Status")
        .WithName("AccountingStatus");

        // ---- konfigurimi i biznesit ----
        var setup = app.MapGroup("/api/accounting").WithTags("Accounting");

        // Returns whatever the setup service reports, with no exception handling, so any error it
        // throws propagates.
        setup.MapGet("/setup/status", async (AccountingSetupService svc, CancellationToken ct) =>
            Results.Ok(await svc.StatusAsync(ct)))
            .WithName("AccountingSetupStatus");

        // Catch clauses are tried in order, so SetupDoneException maps to 409 before the broader
        // handlers run. Any other exception type escapes the handler.
        setup.MapPost("/setup", async (AccountingSetupRequest body,
                                        AccountingSetupService svc, CancellationToken ct) =>
        {
            try
            {
                return Results.Ok(await svc.SetupAsync(body, ct));
            }
            catch (SetupDoneException ex)
            {
                // The 409 status and the fixed reason "setup_done" let a client tell a repeated
                // setup apart from the 400 validation failures below.
                return Results.Json(new { error = ex.Message, reason = "setup_done" }, statusCode: 409);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        })
        .WithName("AccountingSetup");

        // Catches the same two exception types as setup through one filter, but there is no 409
        // path, and the route is limited to admins.
        setup.MapPut("/business", async (UpdateAccountingBusinessRequest body,
                                          AccountingSetupService svc, CancellationToken ct) =>
        {
            try
            {
                return Results.Ok(await svc.UpdateBusinessAsync(body, ct));
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        })
        .WithName("AccountingUpdateBusiness")
        .RequireAdmin();

        // ---- lidhja me TELRADOR ----
        setup.MapGet("/link", async (TelradorLinkService link, CancellationToken ct) =>
            Results.Ok(await link.GetAsync(ct)))
            .WithName("GetTelradorLink")
            .RequireAdmin();

        // The current operator id is taken from the HttpContext and passed to SaveAsync. Only
        // ArgumentException becomes a 400.
        setup.MapPut("/link", async (SaveTelradorLinkRequest body, HttpContext http,
                                      TelradorLinkService link, CancellationToken ct) =>
        {
            try
            {
                return Results.Ok(await link.SaveAsync(body, http.CurrentOperatorId(), ct));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        })
        .WithName("PutTelradorLink")
        .RequireAdmin();

        // When the link is not configured, the endpoint still answers 200 with a failed test
        // result that carries the exception message, so the caller reads the outcome from the
        // body.
        setup.MapPost("/link/test", async (TelradorLinkService link, CancellationToken ct) =>
        {
            try
            {
                return Results.Ok(await link.TestAsync(ct));
            }
            catch (TelradorLinkNotConfiguredException ex)
            {
                return Results.Ok(new TelradorLinkTestResult(false, null, null, ex.Message));
            }
        })
        .WithName("TestTelradorLink")
        .RequireAdmin();

        // Sinkronizim manual – pa artikuj
        setup.MapPost("/link/sync", async (TelradorLinkService link, CancellationToken ct) =>
        {
            try
            {
                // The false argument is passed straight to SyncAsync.
                return Results.Ok(await link.SyncAsync(false, ct));
            }
            catch (TelradorLinkNotConfiguredException ex)
            {
                // Unlike the test route, a missing configuration here is reported as 400.
                return Results.BadRequest(new { error = ex.Message });
            }
        })
        .WithName("SyncTelradorLink")
        .RequireAdmin();

        // ---- kuponat/faturat e importuara ----
        var coupons = app.MapGroup("/api/coupons").WithTags("Coupons").RequireOperator();

        // A missing take defaults to 20, and the reader clamps it further. The whole coupons group
        // requires an operator.
        coupons.MapGet("/recent", async ([FromQuery] int? take, AccountingCouponReader reader, CancellationToken ct) =>
            Results.Ok(await reader.ListAsync(take ?? 20, ct)))
            .WithName("ListImportedCoupons");

        // The guid route constraint means a non-GUID id matches no route, and routing answers 404
        // without running this handler.
        coupons.MapGet("/{id:guid}", async (Guid id, AccountingCouponReader reader, CancellationToken ct) =>
        {
            // A null result from the reader becomes 404.
            var dto = await reader.GetAsync(id, ct);
            return dto is null ? Results.NotFound() : Results.Ok(dto);
        })
        .WithName("GetImportedCoupon");
    }
}

/// <summary>Leximi i kuponave/faturave të importuara – për panelin.</summary>
public sealed class AccountingCouponReader(TelradorDbContext db)
{
    /// <summary>
    /// Clamp keeps take between 1 and 300: 0 becomes 1, 500 becomes 300, and 20 stays 20. Rows are
    /// loaded read-only with their lines, payments and tax groups, newest IssuedAtUnix first. Id
    /// breaks ties, so equal timestamps keep a fixed order.
    /// </summary>
    public async Task<IReadOnlyList<CouponDto>> ListAsync(int take, CancellationToken ct = default)
    {
        take = Math.Clamp(take, 1, 300);
        var rows = await db.Coupons.AsNoTracking()
            .Include(c => c.Lines)
            .Include(c => c.Payments)
            .Include(c => c.TaxGroups)
            .OrderByDescending(c => c.IssuedAtUnix).ThenByDescending(c => c.Id)
            .Take(take)
            .ToListAsync(ct);
        // The DTO mapping runs in memory after the query, over entities whose child collections
        // are already loaded.
        return rows.Select(ToDto).ToList();
    }

    /// <summary>
    /// Loads one coupon with the same includes as ListAsync and returns null when no row has this
    /// id.
    /// </summary>
    public async Task<CouponDto?> GetAsync(Guid id, CancellationToken ct = default)
    {
        var c = await db.Coupons.AsNoTracking()
            .Include(c => c.Lines)
            .Include(c => c.Payments)
            .Include(c => c.TaxGroups)
            .FirstOrDefaultAsync(c => c.Id == id, ct);
        return c is null ? null : ToDto(c);
    }

    /// <summary>
    /// Lines are sorted by LineNo. Payments and tax groups keep the order in which they were
    /// loaded, because no ordering is applied to them. IsTaxBlock is true only when TaxBlockCode
    /// has a non-whitespace character, so "  " gives false while TaxBlockCode is still returned
    /// unchanged.
    /// </summary>
    private static CouponDto ToDto(Coupon x) => new(
        x.Id, x.CouponNumber, x.DailyNumber, x.Nuikf, x.Type,
        x.ReferenceCouponNumber, x.CancelReason, x.IssuedAt,
        x.TotalMinor, x.TotalTaxMinor, x.TotalNoTaxMinor,
        x.IsOffline, x.TransmitStatus, x.AtkTransactionId, x.AtkMessage, x.LastTransmitError,
        x.QrPayload, x.TotalDiscountMinor, x.TotalDiscountLabel,
        x.Lines.OrderBy(l => l.LineNo).Select(l => new CouponLineDto(
            l.LineNo, l.Name, l.UnitCode, l.Quantity, l.UnitPriceMinor,
            l.LineTotalMinor, l.VatLetter, l.CategoryCode, l.DiscountLabel, l.DiscountMinor,
            l.LineTotalMicro, l.DiscountMicro, l.ArticleId)).ToList(),
        x.Payments.Select(p => new CouponPaymentDto(p.Method, p.AmountMinor)).ToList(),
        x.TaxGroups.Select(g => new CouponTaxGroupDto(g.VatLetter, g.TotalForTaxMinor, g.TotalTaxMinor)).ToList(),
        IsTaxBlock: !string.IsNullOrWhiteSpace(x.TaxBlockCode),
        TaxBlockCode: x.TaxBlockCode,
        TaxBlockCouponNo: x.TaxBlockCouponNo);
}
