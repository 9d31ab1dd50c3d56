/*
 * Builds a fiscal-coupon report for a chosen period and report kind, and exports it as CSV, TXT,
 * XLSX or JSON. BuildAsync turns the period into local-time bounds through the clock and loads the
 * coupons issued in that window, together with their operator, payments and tax groups. It filters
 * them by kind, and every total, VAT row, payment row, operator row, time bucket and coupon row is
 * derived from that one filtered list. ExportAsync calls BuildAsync and serializes the resulting
 * document under a file name built from the document's stem.
 */
using TelvoBex.Domain.Entities;
using TelvoBex.Domain.Enums;
using TelvoBex.Infrastructure.Export;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;
using Microsoft.EntityFrameworkCore;

namespace TelvoBex.Application.Reports;

public sealed class ReportService : IReportService
{
    /// <summary>
    /// Read twice per build: once for coupons, once for the business name.
    /// </summary>
    private readonly TelradorDbContext db;
    /// <summary>
    /// Supplies the current time, unix-second conversion, local conversion and the local text
    /// format used for every displayed timestamp.
    /// </summary>
    private readonly ITelradorClock clock;

    public ReportService(TelradorDbContext db, ITelradorClock clock)
    {
        this.db = db;
        this.clock = clock;
    }

    /// <summary>
    /// Bashkon kuponët e ruajtura në raport dhe eksporti.
    /// </summary>
    public async Task<ReportDocument> BuildAsync(
        ReportQuery query,
        CancellationToken ct = default)
    {
        // The bounds become unix seconds because the query filters on IssuedAtUnix. The upper
        // bound is 23:59:59, so the inclusive comparison covers the whole last second of the final
        // day.
        var (from, to) = ResolveRange(query);
        var fromUnix = clock.ToUnixSeconds(from);
        var toUnix = clock.ToUnixSeconds(to);

        var loaded = await db.Coupons
            .AsNoTracking()
            .Include(x => x.Operator)
            .Include(x => x.Payments)
            .Include(x => x.TaxGroups)
            .Where(x => x.IssuedAtUnix >= fromUnix
                        && x.IssuedAtUnix <= toUnix)
            .OrderBy(x => x.IssuedAtUnix)
            .ToListAsync(ct);

        // The database query orders by issue time only. This in-memory sort adds CouponNumber as a
        // tie-break, so coupons issued in the same second keep a fixed order.
        var all = loaded
            .OrderBy(x => x.IssuedAtUnix)
            .ThenBy(x => x.CouponNumber)
            .ToList();

        // All, and any kind not listed here, keeps every loaded coupon.
        var listed = query.Kind switch
        {
            ReportKind.Sales =>
                all.Where(c => c.Type == FiscalCouponType.Sale).ToList(),
            ReportKind.Returns =>
                all.Where(c => c.Type == FiscalCouponType.Return).ToList(),
            ReportKind.Cancels =>
                all.Where(c => c.Type == FiscalCouponType.Cancel).ToList(),
            _ => all
        };

        // The list is split by type again after the kind filter, so in a single-kind report two of
        // these three lists are empty.
        var sale = listed
            .Where(c => c.Type == FiscalCouponType.Sale)
            .ToList();
        var ret = listed
            .Where(c => c.Type == FiscalCouponType.Return)
            .ToList();
        var cancel = listed
            .Where(c => c.Type == FiscalCouponType.Cancel)
            .ToList();

        // Count and amount fields are unsigned per type, and net subtracts returns and cancels
        // from sales. For example, sales 10000, returns 2000 and cancels 500 give a net of 7500.
        // Tax is summed with SignedTax.
        var totals = new ReportTotals(
            listed.Count,
            sale.Count,
            ret.Count,
            cancel.Count,
            sale.Sum(c => c.TotalMinor),
            ret.Sum(c => c.TotalMinor),
            cancel.Sum(c => c.TotalMinor),
            sale.Sum(c => c.TotalMinor)
            - ret.Sum(c => c.TotalMinor)
            - cancel.Sum(c => c.TotalMinor),
            listed.Sum(SignedTax));

        // Each tax group is paired with its parent coupon's type, so its sign follows the coupon.
        // Example for one letter: a sale group with base 1000 and tax 200 plus a return group with
        // base 100 and tax 20 gives 900, 180 and 1080.
        var vat = listed
            .SelectMany(c => c.TaxGroups.Select(g => new { c.Type, g }))
            .GroupBy(x => x.g.VatLetter)
            .OrderBy(g => g.Key)
            .Select(g => new ReportVatRow(
                g.Key,
                g.Sum(x => Signed(x.Type, x.g.TotalForTaxMinor)),
                g.Sum(x => Signed(x.Type, x.g.TotalTaxMinor)),
                g.Sum(
                    x => Signed(
                        x.Type,
                        x.g.TotalForTaxMinor + x.g.TotalTaxMinor))))
            .ToList();

        // Rows are grouped by display label rather than enum value, so methods that map to the
        // same label, such as every unlisted method, merge into one row.
        var payments = listed
            .SelectMany(c => c.Payments.Select(p => new { c.Type, p }))
            .GroupBy(x => PaymentLabel(x.p.Method))
            .OrderBy(g => g.Key)
            .Select(g => new ReportPaymentRow(
                g.Key,
                g.Sum(x => Signed(x.Type, x.p.AmountMinor))))
            .ToList();

        // The operator name comes from the first coupon of each group, which relies on the
        // Operator include above. Rows are sorted by net descending, with ties broken by name
        // ignoring case.
        var operators = listed
            .GroupBy(c => c.OperatorId)
            .Select(g =>
            {
                var saleRows = g.Where(c => c.Type == FiscalCouponType.Sale).ToList();
                var retRows = g.Where(c => c.Type == FiscalCouponType.Return).ToList();
                var cancelRows = g.Where(c => c.Type == FiscalCouponType.Cancel).ToList();
                var s = saleRows.Sum(c => c.TotalMinor);
                var r = retRows.Sum(c => c.TotalMinor);
                var x = cancelRows.Sum(c => c.TotalMinor);

                return new ReportOperatorRow(
                    g.First().Operator.Name,
                    g.Count(),
                    saleRows.Count,
                    s,
                    retRows.Count,
                    r,
                    cancelRows.Count,
                    x,
                    s - r - x);
            })
            .OrderByDescending(o => o.NetMinor)
            .ThenBy(o => o.Operator, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Takes the lowest-Id business name, or an empty string when there is none.
        var business = await db.Businesses
            .AsNoTracking()
            .OrderBy(b => b.Id)
            .Select(b => b.Name)
            .FirstOrDefaultAsync(ct) ?? "";

        var groups = BuildGroups(
            listed,
            query.Period,
            from,
            to);

        var coupons = listed.Select(ToRow).ToList();

        // The file stem combines the lowercase kind, the lowercase period and the local time down
        // to the second, so repeated exports get distinct names unless they fall in the same
        // second.
        var stamp = clock.ToLocal(clock.UtcNow)
            .ToString("yyyyMMdd-HHmmss");
        var slug = query.Kind.ToString().ToLowerInvariant();
        var period = query.Period.ToString().ToLowerInvariant();
        var stem = $"telrador-raport-{slug}-{period}-{stamp}";

        return new ReportDocument(
            Title(query.Kind),
            PeriodLabel(from, to),
            clock.FormatLocal(clock.UtcNow),
            stem,
            clock.FormatLocal(from),
            clock.FormatLocal(to),
            totals,
            vat,
            payments,
            operators,
            groups,
            coupons,
            business);
    }

    public async Task<ExportFile> ExportAsync(
        ReportQuery query,
        ReportFormat format,
        CancellationToken ct = default)
    {
        // Every export rebuilds the document from the database; nothing is cached between calls.
        var doc = await BuildAsync(query, ct);

        // Any format other than the three listed falls through to JSON. Only the CSV and TXT
        // outputs get a byte-order mark.
        return format switch
        {
            ReportFormat.Csv => File(
                doc,
                "csv",
                "text/csv; charset=utf-8",
                WithBom(ReportFormats.ToCsv(doc))),
            ReportFormat.Txt => File(
                doc,
                "txt",
                "text/plain; charset=utf-8",
                WithBom(ReportFormats.ToTxt(doc))),
            ReportFormat.Xlsx => File(
                doc,
                "xlsx",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                ReportXlsx.Build(doc)),
            _ => File(
                doc,
                "json",
                "application/json; charset=utf-8",
                ReportFormats.ToJson(doc))
        };
    }

    /// <summary>
    /// Prepends the three-byte UTF-8 preamble to the encoded text, so readers can detect the
    /// encoding.
    /// </summary>
    private static byte[] WithBom(string text)
    {
        var bom = System.Text.Encoding.UTF8.GetPreamble();
        var body = System.Text.Encoding.UTF8.GetBytes(text);
        return bom.Concat(body).ToArray();
    }

    private (DateTimeOffset From, DateTimeOffset To) ResolveRange(
        ReportQuery query)
    {
        // Every bound below is built with the current local offset, whatever date it falls on.
        var now = clock.LocalNow;
        var offset = now.Offset;

        DateTimeOffset Start(DateTime date) =>
            new(date.Year, date.Month, date.Day, 0, 0, 0, offset);

        DateTimeOffset End(DateTime date) =>
            new(date.Year, date.Month, date.Day, 23, 59, 59, offset);

        switch (query.Period)
        {
            case ReportPeriod.Yesterday:
            {
                var day = now.Date.AddDays(-1);
                return (Start(day), End(day));
            }
            case ReportPeriod.Week:
            {
                // Steps back to Monday. Wednesday is 3, and (3 + 6) % 7 = 2 days back. Sunday is
                // 0, giving 6 days back, so the week runs Monday through Sunday.
                var start = now.Date.AddDays(
                    -(((int)now.DayOfWeek + 6) % 7));

                return (Start(start), End(start.AddDays(6)));
            }
            case ReportPeriod.Month:
            {
                var start = new DateTime(now.Year, now.Month, 1);
                // The first of the next month minus one day yields the last day of this month,
                // including 28 or 29 for February.
                var end = start.AddMonths(1).AddDays(-1);
                return (Start(start), End(end));
            }
            case ReportPeriod.Year:
            {
                var start = new DateTime(now.Year, 1, 1);
                var end = new DateTime(now.Year, 12, 31);
                return (Start(start), End(end));
            }
            case ReportPeriod.Range:
            {
                // A custom range needs both dates; a missing one throws instead of falling back to
                // today.
                if (query.From is null || query.To is null)
                {
                    throw new ArgumentException(
                        "Intervali kërkon datën Prej dhe Deri.");
                }

                var start = query.From.Value.ToDateTime(TimeOnly.MinValue);
                var end = query.To.Value.ToDateTime(TimeOnly.MinValue);

                // Reversed dates are swapped, so From 10 and To 3 of the same month give the range
                // from the 3rd to the 10th.
                if (end < start)
                {
                    (start, end) = (end, start);
                }

                return (Start(start), End(end));
            }
            // Today and any unlisted period resolve to the current local day.
            default:
            {
                var day = now.Date;
                return (Start(day), End(day));
            }
        }
    }

    private List<ReportGroupRow> BuildGroups(
        IReadOnlyList<Coupon> rows,
        ReportPeriod period,
        DateTimeOffset from,
        DateTimeOffset to)
    {
        // The span is only consulted for Range. A range longer than 62 days switches from daily to
        // monthly buckets.
        var span = to - from;

        // Every key format is zero-padded, so the ordinal string sort below also puts buckets in
        // time order. Hours are used for single days, months for years and long ranges, and days
        // otherwise.
        Func<Coupon, string> key = period switch
        {
            ReportPeriod.Today or ReportPeriod.Yesterday =>
                c => clock.ToLocal(c.IssuedAt).ToString("HH:00"),
            ReportPeriod.Year =>
                c => clock.ToLocal(c.IssuedAt).ToString("yyyy-MM"),
            ReportPeriod.Range when span.TotalDays > 62 =>
                c => clock.ToLocal(c.IssuedAt).ToString("yyyy-MM"),
            _ =>
                c => clock.ToLocal(c.IssuedAt).ToString("yyyy-MM-dd")
        };

        // Count and the TotalMinor sum mix all types unsigned. Tax is signed, and the last field
        // is sales minus returns minus cancels, as in the report totals.
        return rows
            .GroupBy(key)
            .OrderBy(g => g.Key)
            .Select(g => new ReportGroupRow(
                g.Key,
                g.Count(),
                g.Sum(c => c.TotalMinor),
                g.Sum(SignedTax),
                g.Where(c => c.Type == FiscalCouponType.Sale).Sum(c => c.TotalMinor)
                - g.Where(c => c.Type == FiscalCouponType.Return).Sum(c => c.TotalMinor)
                - g.Where(c => c.Type == FiscalCouponType.Cancel).Sum(c => c.TotalMinor)))
            .ToList();
    }

    private ReportCouponRow ToRow(Coupon c)
    {
        // Joins each payment as label and formatted amount with " + ", giving an empty string for
        // a coupon without payments.
        var pays = string.Join(
            " + ",
            c.Payments.Select(
                p => PaymentLabel(p.Method) + " " + Euro(p.AmountMinor)));

        // The last field is the issue time as a local DateTime without its offset, while the
        // fourth is the same moment as formatted text.
        return new ReportCouponRow(
            c.CouponNumber,
            c.DailyNumber,
            TypeLabel(c.Type),
            clock.FormatLocal(c.IssuedAt),
            c.Nuikf,
            c.TotalMinor,
            c.TotalTaxMinor,
            c.TotalNoTaxMinor,
            c.Operator.Name,
            pays,
            c.TransmitStatus.ToString(),
            c.ReferenceCouponNumber,
            c.CancelReason,
            clock.ToLocal(c.IssuedAt).DateTime);
    }

    private static ExportFile File(
        ReportDocument doc,
        string ext,
        string contentType,
        byte[] content)
    {
        return new ExportFile(
            doc.FileStem + "." + ext,
            contentType,
            content);
    }

    private static string Title(ReportKind kind) => kind switch
    {
        ReportKind.Sales => "Raport shitjesh",
        ReportKind.Returns => "Raport kthimesh",
        ReportKind.Cancels => "Raport anulimesh",
        ReportKind.All => "Raport i të gjithë kuponëve",
        _ => "Raport përmbledhës i qarkullimit"
    };

    private string PeriodLabel(DateTimeOffset from, DateTimeOffset to)
    {
        return clock.FormatLocal(from) + " – " + clock.FormatLocal(to);
    }

    /// <summary>
    /// Only Sale is positive; Return, Cancel and any other type are negated.
    /// </summary>
    private static long Signed(FiscalCouponType type, long amount)
    {
        return type == FiscalCouponType.Sale ? amount : -amount;
    }

    private static long SignedTax(Coupon c)
    {
        return Signed(c.Type, c.TotalTaxMinor);
    }

    private static string TypeLabel(FiscalCouponType type)
    {
        return type switch
        {
            FiscalCouponType.Cancel => "ANULIM",
            FiscalCouponType.Return => "KTHIM",
            _ => "SHITJE"
        };
    }

    /// <summary>
    /// Every method not listed, including cash, maps to KESH.
    /// </summary>
    private static string PaymentLabel(PaymentMethod method)
    {
        return method switch
        {
            PaymentMethod.CreditCard => "POS",
            PaymentMethod.Voucher => "VOUCHER",
            PaymentMethod.Cheque => "ÇEK",
            PaymentMethod.CryptoCurrency => "KRIPTO",
            PaymentMethod.Other => "TJETËR",
            _ => "KESH"
        };
    }

    /// <summary>
    /// Minor units are formatted by FiscalMoney.FormatTotal, the same formatter used for coupon
    /// payment text.
    /// </summary>
    private static string Euro(long minor)
    {
        return Coupons.FiscalMoney.FormatTotal(minor);
    }
}
