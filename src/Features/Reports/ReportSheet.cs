using TelvoBex.Application;

using System.Globalization;

namespace TelvoBex.Features.Reports;

/// <summary>
/// The SHAPE of a REP report — built deterministically from a <see cref="ReportResult"/>, no view code involved. The
/// AUTHOR's count and order of dimensions fix the KEY cells of a stored report (DECISIONS `REP-0`); the `Label` of a
/// cell rides along, AUTHOR-chosen and therefore layout, and never enters the set. The measures follow `Measure`, so a
/// stored report keeps its columns. Which of them is the CHART is NOT stored — the VIEWER picks it, each time the
/// report is opened (DECISIONS `RPU-6`); the author's pick is only the first one's suggestion, and it stays in the
/// report as that and nothing more, so no schema change and no migration.
///
/// This is the single place both FORMAT shapes come from (`XLSX`/`PDF` in `Reports/Files.cs`). It carries
/// <b>numbers</b> and <b>text already translated into the report language</b> — values as numbers (not
/// pre-formatted) — and nothing more: no colours, no sheet or page wording. Each format STYLES it itself, and styles
/// the same way the rest of its own output does.
/// </summary>
public sealed record ReportSheet(
    string Title,
    string Business,
    string Period,
    string? ComparedWith,
    string Generated,
    IReadOnlyList<(string Key, string Name)> Dimensions,
    IReadOnlyList<(string Key, string Name, string Type)> Measures,
    IReadOnlyList<(IReadOnlyList<string> Keys, IReadOnlyList<decimal?> Values, IReadOnlyList<decimal?> Previous)> Rows,
    IReadOnlyList<decimal?> Totals,
    IReadOnlyList<decimal?> PreviousTotals,
    string? Note,
    string ChartMeasure,
    ReportTexts Texts)
{
    /// Which way is good is arithmetic, and it lives in the model (DECISIONS `RPU-1`): these are the measures
    /// that typically have to go DOWN, so the change against the period before must read not "+" but good.
    public static readonly HashSet<string> LowerIsBetter = new() { "cost", "value", "entries", "daysIdle", "noCost", "discount", "offerDiscount" };

    /// What one field came to against its counterpart in the previous period: percent — or in PERCENTAGE POINTS, which is what a RATE changes by: going from 0 % margin to 1 % is an improvement of 1 pp, whereas a percent change from 0 % says nothing real about it (DECISIONS `RPU-11`).
    /// Rounded to ONE decimal at the number, not at its display.
    public static decimal? Change(string? type, decimal? now, decimal? before)
    {
        if (type == "percent")
        {
            // A rate is compared by subtraction, not by ratio: 12.3 % against 10.0 % gives 2.3,
            // which ChangeText then tells as "+2.3 pp".
            return now is { } a && before is { } b ? Math.Round(a - b, 1, MidpointRounding.AwayFromZero) : null;
        }

        return Change(now, before);
    }

    public static decimal? Change(decimal? now, decimal? before) =>
        now is { } a && before is { } b && b != 0
            ? Math.Round((a - b) * 100m / Math.Abs(b), 1, MidpointRounding.AwayFromZero)
            : null;

    /// How a change is told: with its sign and its UNIT — a point change is told in points, a swing in percent, and after the number "%" means percent and nothing else (DECISIONS `RPU-11`).
    public static string ChangeText(string? type, decimal change) =>
        (change > 0 ? "+" : change < 0 ? "−" : "")
        + Math.Abs(change).ToString("0.0", CultureInfo.InvariantCulture) +
        (type == "percent" ? " pp" : "%");

    /// The three faces of a report go through this — the handler in the browser, the two FORMAT shapes — so one
    /// report has one wording everywhere (DECISIONS `LANG-14`: REP-16). Labels come from the key sets, <b>never</b> from
    /// the runner's enum names.
    public static ReportSheet From(ReportResult result, ReportDefinition definition, string title, string business, ReportTexts texts, DateTimeOffset localNow)
    {
        var dims = result.Columns.Where(c => c.Kind == "dim").ToList();
        var measures = result.Columns.Where(c => c.Kind == "measure").ToList();

        string Day(string iso) => DateOnly
            .ParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            .ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

        string Range(string from, string to) => from == to ? Day(from) : Day(from) + " – " + Day(to);

        // The caveat and the note table stay TOGETHER: a total that will not be found elsewhere in the report is the
        // one place it comes in, and the two must not drift apart.
        var noCost = result.NoCost is > 0m && measures.Any(m => m.Key is "profit" or "margin" or "cost")
            ? texts["noCost"].Replace(
                "{amount}",
                 NumberGrouping.Group(result.NoCost.Value.ToString("0.00", CultureInfo.InvariantCulture)) + " €", StringComparison.Ordinal)
            : null;

        // A comparison range appears only when both ends of the previous period are present; one
        // end alone gives no comparison line.
        var compared = result.PreviousFrom is { } pf && result.PreviousTo is { } pt ? Range(pf, pt) : null;

        return new(
            title,
            business,
            Range(result.From, result.To),
            compared,
            localNow.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture),
            [.. dims.Select(c => (c.Key, texts["dim." + c.Key]))],
            [.. measures.Select(c => (c.Key, texts["measure." + c.Key], c.Type))],
            [.. result.Rows.Select(row => (
                (IReadOnlyList<string>)row.Keys.Select((cell, i) => CellText(dims[i], cell, texts)).ToList(),
                row.Values,
                row.Previous
            ))],
            result.Totals,
            result.PreviousTotals,
            noCost,
            definition.SortBy is { } s && measures.Any(m => m.Key == s) ? s : measures[0].Key,
            texts);
    }

    /// What the View shows for ONE key cell, in ordinary words: a date as a date, a month as its NAME, the yes/no
    /// state in words, a rate as its number followed by % — `3.50%` / `Exempt`. The runner's enum
    /// names never reach the page (DECISIONS `LANG-14`).
    public static string CellText(ReportColumn column, ReportCell cell, ReportTexts texts)
    {
        // Only a cell with neither key nor label counts as empty; a labelled cell with an empty
        // key still goes through the type switch.
        if (cell.Key.Length == 0 && cell.Label is null)
        {
            var empty = texts["empty." + column.Key];
            // A missing key comes back as the key itself, so that echo is read as "no wording for
            // an empty cell here" and falls back to a dash.
            return empty == "empty." + column.Key ? "—" : empty;
        }

        switch (column.Type)
        {
            case "date":
                return DateOnly
                    .ParseExact(cell.Key, "yyyy-MM-dd", CultureInfo.InvariantCulture)
                    .ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            case "week":
                {
                    // A week key splits on "-W" into year and week; parsing the week number drops
                    // a leading zero, so "2024-W05" fills {w} with 5 and {y} with 2024.
                    var p = cell.Key.Split("-W");
                    return texts["week"]
                        .Replace("{w}", int.Parse(p[1], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
                        .Replace("{y}", p[0], StringComparison.Ordinal);
                }
            case "hour":
                {
                    var h = int.Parse(cell.Key, CultureInfo.InvariantCulture);
                    // The hour key is the start of a one-hour slot, so the end wraps past
                    // midnight: "23" reads 23:00–00:00, not 23:00–24:00.
                    return $"{h:00}:00–{(h + 1) % 24:00}:00";
                }
            case "kind":
                return texts["kind." + cell.Key];
            case "month":
                {
                    var parts = cell.Key.Split('-');
                    // The month number is parsed for the same reason, so "2024-03" looks up
                    // "month.3", not "month.03".
                    return texts["month." + int.Parse(parts[1], CultureInfo.InvariantCulture)] + " " + parts[0];
                }
            case "yesno":
                return texts["yesno." + cell.Key];
            case "weekday":
                return texts["weekday." + cell.Key];
            case "payment":
                return texts["payment." + cell.Key];
            case "vatRate":
                // Any rate other than the exempt key is shown as its key followed by "%", so the
                // key must already be the printed number, such as "3.50".
                return cell.Key == "exempt" ? texts["vatRate.exempt"] : cell.Key + "%";
            default:
                return cell.Label ?? cell.Key;
        }
    }

    /// A value the way a person in this language reads it, against a kind the result names (DECISIONS `REP-7`).
    public string Format(string type, string key, decimal? value)
    {
        if (value is not { } v)
        {
            // A missing days-idle value means the item never moved, which reads as a word; any
            // other missing value is a dash.
            return key == "daysIdle" ? Texts["never"] : "—";
        }

        string Num(decimal x, string fmt) => NumberGrouping.Group(x.ToString(fmt, CultureInfo.InvariantCulture));

        return type switch
        {
            "money" => Num(v, key == "avgPrice" ? "0.0000" : "0.00") + " €",
            "qty" => Num(v, "0.###"),
            "percent" => Num(v, "0.0") + "%",
            "days" => $"{v:0} {Texts["days"]}",
            _ => Num(v, "0"),
        };
    }
}
