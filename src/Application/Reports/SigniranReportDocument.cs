/*
 * Immutable records that carry a finished report: per-group and per-coupon rows, plus the document
 * that bundles them with totals, breakdowns and period details.
 */
using System.Text.Json.Serialization;

namespace TelvoBex.Application.Reports;

/// <summary>
/// One aggregated line per Key, with money held as whole minor units in long rather than as
/// decimals.
/// </summary>
public sealed record ReportGroupRow(
    string Key,
    int Coupons,
    long TotalMinor,
    long TaxMinor,
    long NetMinor);

/// <summary>
/// Both coupon-number fields are written to JSON as strings and can be read from strings or
/// numbers; LocalAt becomes DateTime.MinValue when not supplied.
/// </summary>
public sealed record ReportCouponRow(
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    ulong CouponNumber,
    uint DailyNumber,
    string Type,
    string IssuedAt,
    string Nuikf,
    long TotalMinor,
    long TaxMinor,
    long NetMinor,
    string Operator,
    string Payments,
    string Transmit,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    ulong? ReferenceCouponNumber,
    string CancelReason,
    DateTime LocalAt = default);

/// <summary>
/// From, To and GeneratedAt are held as preformatted strings, not dates.
/// </summary>
public sealed record ReportDocument(
    string Title,
    string PeriodLabel,
    string GeneratedAt,
    string FileStem,
    string From,
    string To,
    ReportTotals Totals,
    IReadOnlyList<ReportVatRow> Vat,
    IReadOnlyList<ReportPaymentRow> Payments,
    IReadOnlyList<ReportOperatorRow> Operators,
    IReadOnlyList<ReportGroupRow> Groups,
    IReadOnlyList<ReportCouponRow> Rows,
    string Business);
