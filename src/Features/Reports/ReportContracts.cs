namespace TelvoBex.Features.Reports;

/// <summary>
/// The filter bar of a report. PeriodKey names a preset period (see <see cref="ReportPeriods"/>);
/// From/To (yyyy-MM-dd) give a custom one. Weekdays run 1 (Monday) to 7, hours 0 to 23; Offer is
/// "yes" or "no". Having is applied to the grouped sums.
/// </summary>
public sealed record ReportFilters(
    string? PeriodKey = null,
    string? From = null,
    string? To = null,
    IReadOnlyList<string>? Categories = null,
    IReadOnlyList<Guid>? Articles = null,
    IReadOnlyList<Guid>? Suppliers = null,
    IReadOnlyList<Guid>? Operators = null,
    IReadOnlyList<int>? Weekdays = null,
    int? HourFrom = null,
    int? HourTo = null,
    string? Offer = null,
    IReadOnlyList<string>? Payments = null,
    IReadOnlyList<string>? Kinds = null,
    ReportCondition? Having = null,
    int? IdleDays = null,
    bool? InStock = null);

/// <summary>A condition on one measure of a grouped row; Op is lt, le, gt or ge.</summary>
public sealed record ReportCondition(string Measure, string Op, decimal Value);

/// <summary>One grouping cell: the key the rows group by and the name shown for it.</summary>
public sealed record ReportCell(string Key, string? Label);

/// <summary>A result column: Kind is "dim" or "measure"; Type is the catalog type.</summary>
public sealed record ReportColumn(string Key, string Kind, string Type);

/// <summary>A ready-made report; NeedsCosts presets are shown only to users who see costs.</summary>
public sealed record ReportPreset(string Key, bool NeedsCosts, ReportDefinition Definition);
