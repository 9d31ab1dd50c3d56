namespace TelvoBex.Features.Reports;

// Emërtimi i raportit: burimi, fushat që jepen, shifrat që llogariten,
// filtrat, renditja/kufiri dhe dy mënyra bonus (krahasim me periudhën
// paraprake, grafik). Vlerat i validon katalogu, jo ky rekord.
public sealed record ReportDefinition(
    string Source,
    IReadOnlyList<string> GroupBy,
    IReadOnlyList<string> Measures,
    ReportFilters? Filters = null,
    string? SortBy = null,
    bool SortDesc = true,
    int? Top = null,
    bool Compare = false,
    string? Chart = null);

/// <summary>
/// Kept separate from ArgumentException so callers can tell a permission refusal apart from an
/// invalid request.
/// </summary>
public sealed class ReportForbiddenException : Exception
{
    public ReportForbiddenException(string message) : base(message) { }
}
