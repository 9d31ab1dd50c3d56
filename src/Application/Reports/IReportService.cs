/*
 * Builds a report document for a query, or exports the same query as a file in the chosen
 * ReportFormat.
 */
using TelvoBex.Infrastructure.Export;

namespace TelvoBex.Application.Reports;

public interface IReportService
{
    Task<ReportDocument> BuildAsync(ReportQuery query, CancellationToken ct = default);

    Task<ExportFile> ExportAsync(ReportQuery query, ReportFormat format, CancellationToken ct = default);
}
