/*
 * Report options. The members of each enum start at 1, so a default (zero) value matches no named
 * member.
 */
namespace TelvoBex.Application.Reports;

public enum ReportFormat
{
    Json = 1,
    Csv = 2,
    Txt = 3,
    Xlsx = 4,
}

public enum ReportKind
{
    Summary = 1,
    Sales = 2,
    Returns = 3,
    Cancels = 4,
    All = 5,
}

public enum ReportPeriod
{
    Today = 1,
    Yesterday = 2,
    Week = 3,
    Month = 4,
    Year = 5,
    Range = 6,
}
