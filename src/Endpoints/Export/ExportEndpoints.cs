/*
 * Exposes fiscal export routes for three record sets: unsent items, audit entries and outages.
 * Each set has a JSON status route that reports a count and links to CSV and PDF downloads. Every
 * route that takes from/to parses them through WithPeriod first, so an invalid period returns 400
 * before the export service is called. Unsent and outage routes require an operator. Audit
 * downloads and the audit-chain integrity check use RequireAtkAuditPassword instead, while the
 * audit count route requires only an operator.
 */
using TelvoBex.Endpoints.Security;
using TelvoBex.Infrastructure.Export;

namespace TelvoBex.Endpoints.Export;

public static class ExportEndpoints
{
    public static RouteGroupBuilder MapExportEndpoints(this IEndpointRouteBuilder app)
    {
        // The group sets no access requirement of its own. Each route attaches one, so a route
        // added here must add its own.
        var g = app.MapGroup("/api/export").WithTags("Export (ATK)");

        g.MapGet("/unsent", async (string? from, string? to, IFiscalExportService export, CancellationToken ct) =>
            await WithPeriod(from, to, async period => Results.Ok(new
            {
                count = await export.CountUnsentAsync(period, ct),
                csv = "/api/export/unsent.csv",
                pdf = "/api/export/unsent.pdf",
            }))).WithName("UnsentExportStatus").RequireOperator();

        g.MapGet("/unsent.csv", async (string? from, string? to, IFiscalExportService export, CancellationToken ct) =>
            await WithPeriod(from, to, async period => FileResult(await export.ExportUnsentCsvAsync(period, ct))))
            .WithName("ExportUnsentCsv").RequireOperator();

        g.MapGet("/unsent.pdf", async (string? from, string? to, IFiscalExportService export, CancellationToken ct) =>
            await WithPeriod(from, to, async period => FileResult(await export.ExportUnsentPdfAsync(period, ct))))
            .WithName("ExportUnsentPdf").RequireOperator();

        g.MapGet("/audit", async (string? from, string? to, IFiscalExportService export, CancellationToken ct) =>
            await WithPeriod(from, to, async period => Results.Ok(new
            {
                count = await export.CountAuditAsync(period, ct),
                csv = "/api/export/audit.csv",
                pdf = "/api/export/audit.pdf",
            }))).WithName("AuditExportStatus").RequireOperator();

        // This route takes no period and returns the result of verifying the audit chain as a
        // whole.
        g.MapGet("/audit/integrity",
            async (TelvoBex.Application.Integrity.IAuditChainService chain, CancellationToken ct) =>
                Results.Ok(await chain.VerifyAsync(ct)))
            .WithName("AuditIntegrityCheck").RequireAtkAuditPassword();

        g.MapGet("/audit.csv", async (string? from, string? to, IFiscalExportService export, CancellationToken ct) =>
            await WithPeriod(from, to, async period => FileResult(await export.ExportAuditCsvAsync(period, ct))))
            .WithName("ExportAuditCsv").RequireAtkAuditPassword();

        g.MapGet("/audit.pdf", async (string? from, string? to, IFiscalExportService export, CancellationToken ct) =>
            await WithPeriod(from, to, async period => FileResult(await export.ExportAuditPdfAsync(period, ct))))
            .WithName("ExportAuditPdf").RequireAtkAuditPassword();

        g.MapGet("/outages", async (string? from, string? to, IFiscalExportService export, CancellationToken ct) =>
            await WithPeriod(from, to, async period => Results.Ok(new
            {
                count = await export.CountOutagesAsync(period, ct),
                csv = "/api/export/outages.csv",
                pdf = "/api/export/outages.pdf",
            }))).WithName("OutageExportStatus").RequireOperator();

        g.MapGet("/outages.csv", async (string? from, string? to, IFiscalExportService export, CancellationToken ct) =>
            await WithPeriod(from, to, async period => FileResult(await export.ExportOutagesCsvAsync(period, ct))))
            .WithName("ExportOutagesCsv").RequireOperator();

        g.MapGet("/outages.pdf", async (string? from, string? to, IFiscalExportService export, CancellationToken ct) =>
            await WithPeriod(from, to, async period => FileResult(await export.ExportOutagesPdfAsync(period, ct))))
            .WithName("ExportOutagesPdf").RequireOperator();

        return g;
    }

    /// <summary>
    /// The file name is passed as the download name, so the response tells the client to save the
    /// content under that name.
    /// </summary>
    private static IResult FileResult(ExportFile file)
        => Results.File(file.Content, file.ContentType, file.FileName);

    /// <summary>
    /// Parses the optional from/to query values and runs the callback only on success. A parse
    /// ArgumentException becomes a 400 response with the exception message.
    /// </summary>
    private static async Task<IResult> WithPeriod(string? from, string? to, Func<ExportPeriod, Task<IResult>> run)
    {
        ExportPeriod period;
        try
        {
            period = ExportPeriod.Parse(from, to);
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
        // This call sits outside the try block, so an ArgumentException thrown by the export
        // itself propagates and is not turned into a 400.
        return await run(period);
    }
}
