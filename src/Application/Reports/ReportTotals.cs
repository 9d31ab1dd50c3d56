/*
 * Immutable records for report output, both totals and rows, with counts held as int and amounts
 * as long.
 */
namespace TelvoBex.Application.Reports;

/// <summary>
/// NetMinor and TaxMinor are stored as given, and nothing here derives them from the other fields.
/// </summary>
public sealed record ReportTotals(int Coupons, int Sales, int Returns, int Cancels, long SalesMinor, long ReturnsMinor, long CancelsMinor, long NetMinor, long TaxMinor);

public sealed record ReportVatRow(string Letter, long BaseMinor, long TaxMinor, long GrossMinor);

public sealed record ReportPaymentRow(string Method, long AmountMinor);

public sealed record ReportOperatorRow(
    string Operator,
    int Coupons, int Sales, long SalesMinor,
    int Returns, long ReturnsMinor,
    int Cancels, long CancelsMinor,
    long NetMinor);
