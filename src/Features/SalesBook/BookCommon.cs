/*
 * Builds a sales book from row records. It turns a period string into the date range of a month or
 * quarter, sums each amount column over the rows, fingerprints the rows with SHA-256, and fills an
 * Excel template with one cell list per row. Totals, Sha and Xlsx each read the rows on their own
 * and share no state, so they can be called in any order.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TelvoBex.Features.SalesBook;

public static class BookCommon
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", Inv);
    public static string Ddmm(DateOnly d) => d.ToString("dd.MM.yyyy", Inv);
    public static DateOnly ParseIso(string iso) => DateOnly.ParseExact(iso, "yyyy-MM-dd", Inv);
    /// <summary>
    /// Amounts are held as long minor units, so 12345 prints as 123.45, using the decimal separator
    /// of the sq-AL culture.
    /// </summary>
    public static string Euro(long minor) => ((decimal)minor / 100).ToString("0.00", CultureInfo.GetCultureInfo("sq-AL"));

    /// <summary>"2026-11" muaj, "2026-Q4" tremujor -> (etiketa, nga, deri).</summary>
    public static (string Period, DateOnly From, DateOnly To) PeriodOf(string raw, DateOnly today)
    {
        var p = (raw ?? "").Trim().ToUpperInvariant();
        if (p.Length == 0)
        {
            // An empty period defaults to the month before today, so for 2026-01-15 it becomes
            // "2025-12".
            var m = today.AddMonths(-1);
            p = $"{m.Year:D4}-{m.Month:D2}";
        }
        // Both accepted forms are seven characters long, with a dash at index 4 and a year from
        // 2000 to 2100.
        if (p.Length == 7 && p[4] == '-' && int.TryParse(p[..4], Inv, out var y) && y is >= 2000 and <= 2100)
        {
            if (p[5] == 'Q' && int.TryParse(p[6..], Inv, out var q) && q is >= 1 and <= 4)
            {
                // Quarter q starts at month (q-1)*3+1, so "2026-Q4" runs from 2026-10-01 to
                // 2026-12-31, the day before three months later.
                var from = new DateOnly(y, (q - 1) * 3 + 1, 1);
                return ($"{y:D4}-Q{q}", from, from.AddMonths(3).AddDays(-1));
            }
            if (int.TryParse(p[5..], Inv, out var mo) && mo is >= 1 and <= 12)
            {
                var from = new DateOnly(y, mo, 1);
                // The range ends the day before the next month, so "2026-02" ends on 2026-02-28.
                return (p, from, from.AddMonths(1).AddDays(-1));
            }
        }
        throw new ArgumentException("Periudha: muaji (2026-11) ose tremujori (2026-Q4).");
    }

    public static Dictionary<string, long> Totals(IReadOnlyList<SalesBookColumn> columns, IEnumerable<SalesBookRowDto> rows)
    {
        // Every column key starts at zero, so unused columns still appear in the result, and keys
        // found only in rows are added on first use.
        var t = columns.ToDictionary(c => c.Key, _ => 0L);
        foreach (var r in rows)
        {
            foreach (var (k, v) in r.Amounts) t[k] = t.GetValueOrDefault(k) + v;
            foreach (var (k, v) in r.Calculated) t[k] = t.GetValueOrDefault(k) + v;
        }
        return t;
    }

    /// <summary>Gjurma SHA-256 e rreshtave (shumat jo-zero, të renditura sipas çelësit).</summary>
    public static string Sha(IEnumerable<SalesBookRowDto> rows)
    {
        // Zero amounts are dropped and keys are sorted ordinally, so dictionary order and explicit
        // zeros leave the hash unchanged. Calculated values, Source, SourceId and Detail are not
        // hashed.
        var canon = string.Join('\n', rows.Select(r =>
            $"{r.Date}|{r.Number}|{r.BuyerName}|{r.BuyerCode}|{r.BuyerVatNumber}|" +
            $"{string.Join(',', r.Amounts.Where(a => a.Value != 0).OrderBy(a => a.Key, StringComparer.Ordinal).Select(a => $"{a.Key}={a.Value}"))}"));
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canon)));
    }

    /// <summary>Mbush shabllonin e ATK-së me rreshtat e librit dhe kthen file-in Excel.</summary>
    public static byte[] Xlsx(string template, IReadOnlyList<SalesBookColumn> columns, bool vatNumberColumn, int firstRow,
                              IReadOnlyList<SalesBookRowDto> rows)
    {
        // Columns A to E are written for every row, and F only when vatNumberColumn is set and the
        // buyer has a VAT number. Formula columns carry their calculated value; plain amount
        // columns are skipped when absent or zero. Values are divided by 100.
        var dataRows = rows.Select(r => (IReadOnlyList<BookCell>)[
            new BookCell.Number("A", r.No),
            new BookCell.Text("B", r.Date),
            new BookCell.Text("C", r.Number),
            new BookCell.Text("D", r.BuyerName),
            NumberOrText("E", r.BuyerCode),
            ..(vatNumberColumn && r.BuyerVatNumber is not null) ? new[] { NumberOrText("F", r.BuyerVatNumber) } : [],
            ..columns.Select(c =>
                c.Formula is { } f ? (BookCell)new BookCell.Formula(c.Cell, f, r.Calculated.GetValueOrDefault(c.Key) / 100m)
                : r.Amounts.TryGetValue(c.Key, out var v) && v != 0 ? new BookCell.Number(c.Cell, v / 100m)
                : null!).Where(x => x is not null),
        ]).ToList();
        return AtkBookXlsx.Fill(AtkBookXlsx.Template(template), firstRow, dataRows);
    }

    // Kodet vetëm me shifra (deri në 15) shënohen si numër, të tjerat si tekst.
    private static BookCell NumberOrText(string column, string value) =>
        (value.Length is > 0 and <= 15 && value.All(char.IsAsciiDigit))
            ? new BookCell.Number(column, decimal.Parse(value, Inv)) : new BookCell.Text(column, value);
}

/// <summary>Një rresht i librit – i pandryshueshëm.</summary>
public sealed record SalesBookRowDto(
    int No, string Date, string Number,
    string BuyerName, string BuyerCode, string? BuyerVatNumber,
    IReadOnlyDictionary<string, long> Amounts,
    IReadOnlyDictionary<string, long> Calculated,
    string? Source, Guid? SourceId, string? Detail);

public sealed record SalesBookIssueDto(string Severity, int? RowNo, string Message);
