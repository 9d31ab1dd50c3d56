namespace TelvoBex.Infrastructure.Export;

/// <summary>
/// Exports the agent's fiscal material as files for the operator to carry to the accountant, as CSV and as PDF.
/// </summary>
public interface IFiscalExportService
{
    /// <summary>Count of records not yet sent, optionally within a local date range.</summary>
    Task<int> CountUnsentAsync(ExportPeriod? period = null, CancellationToken ct = default);

    /// <summary>CSV export of the unsent records only, optionally within a local date range.</summary>
    Task<ExportFile> ExportUnsentCsvAsync(ExportPeriod? period = null, CancellationToken ct = default);

    /// <summary>PDF statement of the unsent records.</summary>
    Task<ExportFile> ExportUnsentPdfAsync(ExportPeriod? period = null, CancellationToken ct = default);

    /// <summary>Count of audit-log entries, optionally within a local date range.</summary>
    Task<int> CountAuditAsync(ExportPeriod? period = null, CancellationToken ct = default);

    /// <summary>CSV export of the audit log, optionally within a local date range.</summary>
    Task<ExportFile> ExportAuditCsvAsync(ExportPeriod? period = null, CancellationToken ct = default);

    /// <summary>PDF of the audit log.</summary>
    Task<ExportFile> ExportAuditPdfAsync(ExportPeriod? period = null, CancellationToken ct = default);

    /// <summary>Count of outage windows, optionally within a local date range.</summary>
    Task<int> CountOutagesAsync(ExportPeriod? period = null, CancellationToken ct = default);

    /// <summary>CSV export of the outage windows, optionally within a local date range.</summary>
    Task<ExportFile> ExportOutagesCsvAsync(ExportPeriod? period = null, CancellationToken ct = default);

    /// <summary>PDF of the outage windows.</summary>
    Task<ExportFile> ExportOutagesPdfAsync(ExportPeriod? period = null, CancellationToken ct = default);
}
