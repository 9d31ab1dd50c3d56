using System.Globalization;

namespace TelvoBex.Features.Reports;

/// <summary>
/// The periods a report can name, and how a filter bar turns into a range of local days. A
/// custom From/To wins over a named period; with neither, the report covers this month.
/// </summary>
public static class ReportPeriods
{
    /// <summary>The named periods, in the order the filter bar offers them.</summary>
    public static readonly IReadOnlyList<string> All =
        ["today", "yesterday", "week", "lastWeek", "month", "lastMonth", "last7", "last30", "last90", "year", "lastYear"];

    /// <summary>The longest custom range, in days.</summary>
    public const int MaxDays = 3 * 366;

    /// <summary>The first and last day (both included) the filters ask for.</summary>
    public static (DateOnly From, DateOnly To) Resolve(ReportFilters? filters, DateOnly today)
    {
        if (!string.IsNullOrWhiteSpace(filters?.From) || !string.IsNullOrWhiteSpace(filters?.To))
        {
            var from = Parse(filters!.From);
            var to = Parse(filters.To);
            if (from > to)
                throw new ArgumentException("Data e fillimit duhet të jetë para datës së mbarimit.");
            if (to.DayNumber - from.DayNumber + 1 > MaxDays)
                throw new ArgumentException("Periudha mund të jetë deri në tre vjet.");
            return (from, to);
        }

        var key = string.IsNullOrWhiteSpace(filters?.PeriodKey) ? "month" : filters.PeriodKey.Trim();
        // ISO weeks start on Monday.
        var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        var firstOfMonth = new DateOnly(today.Year, today.Month, 1);
        return key switch
        {
            "today" => (today, today),
            "yesterday" => (today.AddDays(-1), today.AddDays(-1)),
            "week" => (monday, today),
            "lastWeek" => (monday.AddDays(-7), monday.AddDays(-1)),
            "month" => (firstOfMonth, today),
            "lastMonth" => (firstOfMonth.AddMonths(-1), firstOfMonth.AddDays(-1)),
            "last7" => (today.AddDays(-6), today),
            "last30" => (today.AddDays(-29), today),
            "last90" => (today.AddDays(-89), today),
            "year" => (new DateOnly(today.Year, 1, 1), today),
            "lastYear" => (new DateOnly(today.Year - 1, 1, 1), new DateOnly(today.Year - 1, 12, 31)),
            _ => throw new ArgumentException($"Periudha '{key}' nuk njihet."),
        };
    }

    /// <summary>
    /// The period just before, of the same shape: a run of whole months (or a month so far) is
    /// compared with the same days of the months before it, any other range with the same number
    /// of days right before it. Null when that would fall before the calendar starts.
    /// </summary>
    public static (DateOnly From, DateOnly To)? Previous(DateOnly from, DateOnly to)
    {
        if (from.Day == 1)
        {
            var months = (to.Year - from.Year) * 12 + to.Month - from.Month + 1;
            if ((from.Year - 1) * 12 + from.Month - 1 < months) return null;
            var pFrom = from.AddMonths(-months);
            // AddMonths keeps the day within the shorter month: 31 March gives 28/29 February.
            return (pFrom, to.AddMonths(-months));
        }

        var days = to.DayNumber - from.DayNumber + 1;
        if (from.DayNumber - days < 0) return null;
        return (from.AddDays(-days), from.AddDays(-1));
    }

    private static DateOnly Parse(string? iso) =>
        DateOnly.TryParseExact(iso?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : throw new ArgumentException("Datat e periudhës: vvvv-mm-dd.");
}
