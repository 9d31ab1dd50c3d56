/*
 * Maps report preview and export under /api/reports. Both routes turn loosely typed query strings
 * into a ReportQuery through Parse, then call the report service. Preview reshapes the resulting
 * document into two-decimal amount strings and a capped coupon list. Export returns the file the
 * service built, with its content, type and name. An ArgumentException from the service becomes a
 * 400 with its message. Export also needs the report.export permission on top of the group's
 * RequireOperator.
 */
using TelvoBex.Application.Reports;
using TelvoBex.Endpoints.Security;
using TelvoBex.Infrastructure.Export;

namespace TelvoBex.Endpoints.Reports;

/// <summary>
/// Raportet e operimit (kontrolli ditor arkë/shitje). Grupi është vetëm për Admin
/// dhe Operator — kasieri Viewer nuk e sheh — sipas rregullit që lejet mbajnë
/// vendimin pa u përsëritur te çdo route.
/// </summary>
public static class ReportEndpoints
{
    public static RouteGroupBuilder MapReportEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/reports").WithTags("Reports").RequireOperator();

        group.MapGet("/preview", async (
                string? kind, string? period, DateOnly? from, DateOnly? to,
                IReportService reports, CancellationToken ct) =>
            {
                try
                {
                    var doc = await reports.BuildAsync(Parse(kind, period, from, to), ct);
                    // Preview lists only the first 300 coupon rows but takes TotalCoupons and
                    // Truncated from the full count. For example, 450 rows gives 300 listed,
                    // TotalCoupons 450 and Truncated true.
                    return Results.Ok(Preview(doc));
                }
                catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
            })
            .WithName("PreviewReport");

        group.MapGet("/export", async (
                string? kind, string? period, string? format, DateOnly? from, DateOnly? to,
                IReportService reports, CancellationToken ct) =>
            {
                try
                {
                    var file = await reports.ExportAsync(Parse(kind, period, from, to), ParseFormat(format), ct);
                    return Results.File(file.Content, file.ContentType, file.FileName);
                }
                catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
            })
            .WithName("ExportReport")
            .RequirePermission("report.export");

        return group;
    }

    /// <summary>
    /// Parsing never throws here: a missing or unknown kind or period falls back to a default, and
    /// from/to pass through unchecked, so any range validation happens in the service.
    /// </summary>
    private static ReportQuery Parse(string? kind, string? period, DateOnly? from, DateOnly? to)
        => new(ParseKind(kind), ParsePeriod(period), from, to);

    /// <summary>
    /// Matching trims the input and ignores case, and it accepts both Albanian and English words.
    /// Null, empty or unrecognized text gives Summary; for example, " Kthime " gives Returns.
    /// </summary>
    private static ReportKind ParseKind(string? value) => (value?.Trim().ToLowerInvariant()) switch
    {
        "shitje" or "sales" => ReportKind.Sales,
        "kthim" or "kthime" or "returns" => ReportKind.Returns,
        "anulo" or "anulime" or "cancels" => ReportKind.Cancels,
        "all" or "tegjitha" => ReportKind.All,
        _ => ReportKind.Summary,
    };

    /// <summary>
    /// Follows the same rules as ParseKind, with Today as the fallback. So from/to still travel in
    /// the query while the period stays Today unless "range" or "interval" is sent.
    /// </summary>
    private static ReportPeriod ParsePeriod(string? value) => (value?.Trim().ToLowerInvariant()) switch
    {
        "dje" or "yesterday" => ReportPeriod.Yesterday,
        "java" or "jave" or "week" => ReportPeriod.Week,
        "muaj" or "muaji" or "month" => ReportPeriod.Month,
        "vit" or "viti" or "year" => ReportPeriod.Year,
        "range" or "interval" => ReportPeriod.Range,
        _ => ReportPeriod.Today,
    };

    /// <summary>
    /// A missing or unknown format falls back to Json, the same as an explicit "json". Both "excel"
    /// and "xls" map to Xlsx.
    /// </summary>
    private static ReportFormat ParseFormat(string? value) => (value?.Trim().ToLowerInvariant()) switch
    {
        "json" => ReportFormat.Json,
        "csv" => ReportFormat.Csv,
        "txt" => ReportFormat.Txt,
        "xlsx" or "excel" or "xls" => ReportFormat.Xlsx,
        _ => ReportFormat.Json,
    };

    /// <summary>
    /// Radha për shfaqje: shumat me dy shifra dhjetore — frontend-i nuk duhet të dijë se si
    /// i ruan bekendi shumat në cent. Rreshtat kufizohen: preview-ja është pamje e shpejtë;
    /// raporti i plotë është eksporti.
    /// </summary>
    private static object Preview(ReportDocument doc) => new
    {
        doc.Title,
        doc.PeriodLabel,
        doc.GeneratedAt,
        doc.FileStem,
        doc.From,
        doc.To,
        Totals = new
        {
            doc.Totals.Coupons, doc.Totals.Sales, doc.Totals.Returns, doc.Totals.Cancels,
            SalesAmount = Euro(doc.Totals.SalesMinor),
            ReturnsAmount = Euro(doc.Totals.ReturnsMinor),
            CancelsAmount = Euro(doc.Totals.CancelsMinor),
            Net = Euro(doc.Totals.NetMinor),
            Tax = Euro(doc.Totals.TaxMinor),
        },
        Vat = doc.Vat.Select(v => new { v.Letter, Base = Euro(v.BaseMinor), Tax = Euro(v.TaxMinor), Gross = Euro(v.GrossMinor) }),
        Payments = doc.Payments.Select(p => new { p.Method, Amount = Euro(p.AmountMinor) }),
        Operators = doc.Operators.Select(o => new
        {
            o.Operator, o.Coupons, o.Sales, Salesd = Euro(o.SalesMinor),
            o.Returns, Returnsd = Euro(o.ReturnsMinor), o.Cancels, Cancelsd = Euro(o.CancelsMinor),
            Net = Euro(o.NetMinor),
        }),
        Groups = doc.Groups.Select(g => new { g.Key, g.Coupons, Total = Euro(g.TotalMinor), Tax = Euro(g.TaxMinor), Net = Euro(g.NetMinor) }),
        Coupons = doc.Rows.Take(300).Select(r => new
        {
            r.CouponNumber, r.Type, r.IssuedAt, r.Nuikf,
            Total = Euro(r.TotalMinor), Tax = Euro(r.TaxMinor),
            r.Operator,
        }),
        TotalCoupons = doc.Rows.Count,
        Truncated = doc.Rows.Count > 300,
    };

    /// <summary>
    /// Converts minor units to a two-decimal string: 12345 becomes "123.45" and -5 becomes "-0.05".
    /// The format uses the current culture, so the decimal separator can be a comma.
    /// </summary>
    private static string Euro(long minor) => ((decimal)minor / 100m).ToString("0.00");
}
