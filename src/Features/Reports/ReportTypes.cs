/*
 * Immutable records holding a generated report, with current and previous period bounds, columns,
 * rows, nullable decimal totals and a truncation flag.
 */
namespace TelvoBex.Features.Reports;

public sealed record ReportResult(
    string Source,
    string From,
    string To,
    string PreviousFrom,
    string PreviousTo,
    IReadOnlyList<ReportColumn> Columns,
    IReadOnlyList<ReportRow> Rows,
    IReadOnlyList<decimal?> Totals,
    IReadOnlyList<decimal?> PreviousTotals,
    int RowCount,
    bool Truncated,
    decimal? NoCost,
    DateTimeOffset GeneratedAt
);

/// <summary>
/// Each row holds its key cells alongside current and previous-period values.
/// </summary>
public sealed record ReportRow(
    IReadOnlyList<ReportCell> Keys,
    IReadOnlyList<decimal?> Values,
    IReadOnlyList<decimal?> Previous
);
