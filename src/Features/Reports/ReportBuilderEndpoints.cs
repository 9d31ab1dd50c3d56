/*
 * Maps the report-builder HTTP routes under one group that requires the `reports` screen, and
 * registers the scoped services those routes inject. Before a definition reaches the engine,
 * exporter or saved-report service, the run, export, save and update routes pass it through the
 * client's module check, then hand over whether the caller may see costs, so cost filtering
 * happens downstream. Saved-report writes and deletes also require an editor role, checked before
 * anything else. Guard turns the two expected exception types into 403 or 400 responses, and any
 * other exception propagates unchanged.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Net.Http.Headers;
using TelvoBex.Endpoints.Security;

namespace TelvoBex.Features.Reports;

/// <summary>
/// Rrugët `/api/report-builder/*` të Report Builder-it. Të gjitha kërkojnë ekranin `reports`;
/// matjet e kostove kontrollohen brenda (`ReportAccess.SeesCostsAsync`), jo si e drejtë më vete.
/// </summary>
public static class ReportBuilderEndpoints
{
    public static IEndpointRouteBuilder MapReportBuilderEndpoints(this IEndpointRouteBuilder app)
    {
        var reports = app.MapGroup("/api/report-builder").WithTags("ReportBuilder")
            .RequireScreen("reports");

        // Wraps a route body so only ReportForbiddenException and ArgumentException become JSON
        // error responses; the order of the catch clauses matters only if one type derives from
        // the other.
        static async Task<IResult> Guard(Func<Task<IResult>> action)
        {
            try
            {
                return await action();
            }
            catch (ReportForbiddenException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status403Forbidden);
            }
            catch (ArgumentException ex)
            {
                // Definicion i prishur — gabimi kthehet si kërkesë e pavlefshme.
                return Results.BadRequest(new { error = ex.Message });
            }
        }

        // Cost sources and cost measures are removed in two steps: first whole sources flagged
        // Costs, then individual measures. For example, without cost rights a source with measures
        // [a, b(Costs)] is returned with only [a].
        reports.MapGet("/catalog", async (HttpContext http) =>
        {
            var role = EndpointAccess.CurrentRole(http);
            var costs = await ReportAccess.SeesCostsAsync(http);
            var modules = await ReportModules.ForAsync(http);

            // OfType drops any source that modules.Shape does not turn into a ReportSourceInfo,
            // including null results, so the client's modules can hide a source entirely.
            var sources = ReportCatalog.Sources
                .Where(s => costs || !s.Costs)
                .Select(modules.Shape)
                .OfType<ReportSourceInfo>()
                .Select(s => s with { Measures = s.Measures.Where(m => costs || !m.Costs).ToList() });
            // maxResultRows repeats the maxRows value passed to the engine in /run; the two
            // literals must change together.
            return Results.Ok(new
            {
                // pa të drejtë kostosh ekranet nuk i shohin fare matjet përkatëse
                showCosts = costs,
                canEdit = ReportAccess.Edits(role),
                periods = ReportPeriods.All,
                minDateGap = 2,
                maxDateGap = 8,
                maxResultRows = 5000,
                sources
            });
        });

        reports.MapGet("/presets", async (HttpContext http) =>
        {
            var modules = await ReportModules.ForAsync(http);
            // Presets are built for the caller's cost visibility first, then filtered by what the
            // client's modules allow.
            var built = ReportPresets.For(await ReportAccess.SeesCostsAsync(http));
            // Paresh-et që s'i lejojnë modulet e klientit s'ofrohen fare.
            return Results.Ok(built.Where(p => modules.Allows(p.Definition)));
        });

        // Check's return value is ignored, so a rejection can only surface as an exception, and
        // Guard maps it only if it is one of its two types.
        reports.MapPost("/run", (ReportDefinition definition, HttpContext http, ReportEngine engine, CancellationToken ct) =>
            Guard(async () =>
            {
                (await ReportModules.ForAsync(http)).Check(definition);
                return Results.Ok(await engine.RunAsync(definition, await ReportAccess.SeesCostsAsync(http),
                    maxRows: 5000, ct: ct));
            }));

        // Export is gated twice: by the group's screen requirement and by the extra report.export
        // permission.
        reports.MapPost("/export", (ReportExportRequest request, HttpContext http, ReportExporter exporter, CancellationToken ct) =>
            Guard(async () =>
            {
                (await ReportModules.ForAsync(http)).Check(request.Definition);
                var file = await exporter.ExportAsync(request, await ReportAccess.SeesCostsAsync(http), ct);
                return Results.File(file.Content, file.ContentType, file.FileName);
            }))
            .RequirePermission("report.export");

        // Listing is open to every user with the screen and needs neither the editor check nor
        // Guard.
        reports.MapGet("/saved", async (SavedReportService saved, CancellationToken ct) =>
            Results.Ok(await saved.ListAsync(ct)));

        reports.MapPost("/saved", (SaveReportRequest request, HttpContext http, SavedReportService saved, CancellationToken ct) =>
            Guard(async () =>
            {
                // The role check runs before the module check, so a non-editor gets 403 even when
                // the definition is also invalid.
                if (Editor(http) is { } forbidden)
                {
                    return forbidden;
                }

                (await ReportModules.ForAsync(http)).Check(request.Definition);
                return Results.Ok(await saved.CreateAsync(request,
                    EndpointAccess.CurrentOperatorId(http),
                    await ReportAccess.SeesCostsAsync(http), ct));
            }));

        reports.MapPut("/saved/{id:guid}", (Guid id, SaveReportRequest request, HttpContext http, SavedReportService saved, CancellationToken ct) =>
            Guard(async () =>
            {
                if (Editor(http) is { } forbidden)
                {
                    return forbidden;
                }

                (await ReportModules.ForAsync(http)).Check(request.Definition);
                var dto = await saved.UpdateAsync(id, request,
                    EndpointAccess.CurrentOperatorId(http),
                    await ReportAccess.SeesCostsAsync(http), ct);
                // A null result from UpdateAsync becomes 404.
                return dto is null ? Results.NotFound() : Results.Ok(dto);
            }));

        // Delete needs no definition, so it skips the module check and only requires the editor
        // role.
        reports.MapDelete("/saved/{id:guid}", (Guid id, HttpContext http, SavedReportService saved, CancellationToken ct) =>
            Guard(async () =>
            {
                if (Editor(http) is { } forbidden)
                {
                    return forbidden;
                }
                return await saved.DeleteAsync(id, ct) ? Results.NoContent() : Results.NotFound();
            }));

        return app;
    }

    /// <summary>Raportet i ndryshojnë vetëm Menaxheri dhe Admini.</summary>
    private static IResult? Editor(HttpContext http) =>
        ReportAccess.Edits(EndpointAccess.CurrentRole(http))
            ? null
            : Results.Json(new { error = "Raportet i krijojnë dhe i ndryshojnë Menaxheri dhe Admini." },
                statusCode: StatusCodes.Status403Forbidden);

    /// <summary>
    /// Scoped lifetime gives each request its own engine, saved-report service and exporter.
    /// </summary>
    public static IServiceCollection AddReportBuilderFeatures(this IServiceCollection services)
    {
        services.AddScoped<ReportEngine>();
        services.AddScoped<SavedReportService>();
        services.AddScoped<ReportExporter>();
        return services;
    }
}
