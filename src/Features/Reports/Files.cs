using System.Text;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Infrastructure.Export;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Reports;

/// <summary>
/// A report to download: the definition as it stands on the page, the format ("xlsx" or "pdf"),
/// the title to print on it and the labels of the report language (missing ones fall back to
/// Albanian, see <see cref="ReportTexts"/>).
/// </summary>
public sealed record ReportExportRequest(
    ReportDefinition Definition,
    string Format,
    string? Title = null,
    IReadOnlyDictionary<string, string>? Texts = null);

/// <summary>Runs a report and writes it as an XLSX workbook or a PDF, from one <see cref="ReportSheet"/>.</summary>
public sealed class ReportExporter(ReportEngine engine, TelradorDbContext db, ITelradorClock clock)
{
    public const string XlsxType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    public const string PdfType = "application/pdf";

    public async Task<ExportFile> ExportAsync(ReportExportRequest request, bool seesCosts, CancellationToken ct = default)
    {
        var format = (request.Format ?? "").Trim().ToLowerInvariant();
        if (format is not ("xlsx" or "pdf"))
            throw new ArgumentException("Formati: xlsx ose pdf.");
        if (request.Definition is null)
            throw new ArgumentException("Raporti është bosh.");

        var result = await engine.RunAsync(request.Definition, seesCosts, ct: ct);
        var business = await db.Businesses.AsNoTracking().OrderBy(b => b.Id).Select(b => b.Name).FirstOrDefaultAsync(ct) ?? "";
        var title = string.IsNullOrWhiteSpace(request.Title) ? "Raport" : request.Title.Trim();
        var sheet = ReportSheet.From(result, request.Definition, title, business, new ReportTexts(request.Texts), clock.LocalNow);

        var name = $"{FileSafe(title)}_{result.From}_{result.To}";
        return format == "xlsx"
            ? new ExportFile(name + ".xlsx", XlsxType, ReportSheetXlsx.Render(sheet))
            : new ExportFile(name + ".pdf", PdfType, ReportSheetPdf.Render(sheet));
    }

    /// <summary>The title as a file name: letters and digits kept, anything else a single underscore.</summary>
    private static string FileSafe(string title)
    {
        var sb = new StringBuilder();
        foreach (var c in title)
        {
            if (char.IsLetterOrDigit(c) || c is '-') sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '_') sb.Append('_');
        }
        var name = sb.ToString().Trim('_');
        return name.Length == 0 ? "Raport" : name.Length > 60 ? name[..60] : name;
    }
}
