/*
 * Immutable value holding a report's kind, period and optional From/To date bounds.
 */
namespace TelvoBex.Application.Reports;

public sealed record ReportQuery(ReportKind Kind, ReportPeriod Period, DateOnly? From, DateOnly? To);
