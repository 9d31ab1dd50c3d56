/*
 * Builds a one-page-template QuestPDF document from a ReportSheet and returns the generated PDF
 * bytes: a header with title, business, period and optional comparison label, a content column,
 * and a footer with page numbering. Render stacks the Totals cards, an optional note, then Chart
 * and Table, each drawn by its own helper into a container. Every helper pairs s.Measures[i] with
 * position i of Totals, PreviousTotals, a row's Values and a row's previous values, so those lists
 * share one order. A non-null PreviousTotals switches on comparison mode, which changes page
 * orientation, card footers, column weights and the per-cell change lines, all coloured through
 * Good.
 */
using QuestPDF;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace TelvoBex.Features.Reports;

// Converts a ReportSheet into a document: dark-green title bar, a row of ruled metric cards with
// comparison footers, the chart metric as proportion bars, and a zebra-striped table closed by a
// totals row.
public static class ReportSheetPdf
{
    // Document palette.
    private const string Green = "#047857";     // primary — accent rules, header cells
    private const string DarkGreen = "#064E3B"; // title
    private const string Zebra = "#F3F6F4";     // alternating body rows
    private const string TotalsFill = "#E3EFE8";
    private const string Muted = "#6B7280";
    private const string Bad = "#B91C1C";

    public static byte[] Render(ReportSheet s)
    {
        // Settings is static QuestPDF state, so this assignment applies process-wide and is
        // repeated on each call before Document.Create.
        Settings.License = LicenseType.Community;

        var compare = s.PreviousTotals is not null;
        // Estimates column count, counting each measure twice when comparing: 2 dimensions and 3
        // measures give 2 + 6 = 8 > 6 with a prior period (landscape) but 5 without (portrait).
        var wide = s.Dimensions.Count + s.Measures.Count * (compare ? 2 : 1) > 6;
        return Document.Create(doc => doc.Page(page =>
        {
            page.Size(wide ? PageSizes.A4.Landscape() : PageSizes.A4);
            page.Margin(28);
            page.DefaultTextStyle(t => t.FontSize(9).FontColor("#111827"));

            page.Header().PaddingBottom(8).Column(col =>
            {
                col.Item().Row(row =>
                {
                    row.RelativeItem().Text(s.Title).Bold().FontSize(16).FontColor(DarkGreen);
                    row.ConstantItem(170).AlignRight().AlignBottom().Text(s.Texts["generated"] + ": " + s.Generated)
                        .FontSize(8).FontColor(Muted);
                });
                col.Item().Text(t =>
                {
                    t.Span(s.Business).SemiBold();
                    t.Span("  ·  " + s.Texts["period"] + ": " + s.Period).FontColor(Muted);
                    // The property pattern binds cw only when ComparedWith is non-null, so the
                    // comparison label is skipped otherwise.
                    if (s.ComparedWith is { } cw) t.Span("  ·  " + s.Texts["comparedWith"] + " " + cw).FontColor(Muted);
                });
                col.Item().PaddingTop(6).LineHorizontal(1.5f).LineColor(Green);
            });

            page.Content().Column(col =>
            {
                col.Spacing(10);
                // The totals cards are drawn even when there are no rows or dimensions, unlike the
                // chart and table below.
                col.Item().Element(c => Totals(c, s));

                if (s.Note is not null)
                    col.Item().Background("#FEF3C7").Padding(6)
                        .Text(s.Note).FontColor("#92400E");

                // Chart reads Dimensions[0] and Keys[0], and Max over an empty sequence throws.
                // Both the chart and the table therefore need at least one dimension and one row.
                if (s.Dimensions.Count > 0 && s.Rows.Count > 0)
                {
                    col.Item().Element(c => Chart(c, s));
                    col.Item().Element(c => Table(c, s));
                }
            });

            page.Footer().Row(row =>
            {
                row.RelativeItem().Text(s.Title).FontSize(8).FontColor(Muted);
                // Fixed 100-point slot right-aligned for the "page x / y" counter, whose numbers
                // QuestPDF fills in per page.
                row.ConstantItem(100).AlignRight().Text(t =>
                {
                    t.DefaultTextStyle(x => x.FontSize(8).FontColor(Muted));
                    t.Span(s.Texts["page"] + " ");
                    t.CurrentPageNumber();
                    t.Span(" / ");
                    t.TotalPages();
                });
            });
        })).GeneratePdf();
    }

    // Each measure becomes a ruled card; with a prior period it carries a colour-coded change
    // against "previous".
    private static void Totals(IContainer container, ReportSheet s)
    {
        container.Row(row =>
        {
            row.Spacing(8);
            for (var i = 0; i < s.Measures.Count; i++)
            {
                var (key, label, type) = s.Measures[i];
                // Positional lookup: the card for the i-th measure reads the i-th grand total;
                // before stays null when there is no prior period.
                var now = s.Totals[i];
                var before = s.PreviousTotals?[i];
                row.RelativeItem().Border(0.75f).BorderColor("#D1D5DB").Padding(8).Column(c =>
                {
                    c.Item().Text(label).FontSize(8).FontColor(Muted);
                    c.Item().Text(s.Format(type, key, now)).Bold().FontSize(13);
                    // In comparison mode the "previous" line always appears, but the coloured
                    // change prefix only when Change returns a value.
                    if (s.PreviousTotals is not null)
                        c.Item().Text(t =>
                        {
                            t.DefaultTextStyle(x => x.FontSize(8));
                            if (ReportSheet.Change(type, now, before) is { } change)
                            {
                                var good = Good(key, change);
                                t.Span(ReportSheet.ChangeText(type, change) + " ").FontColor(good ? Green : Bad).SemiBold();
                            }
                            t.Span(s.Texts["previous"] + ": " + s.Format(type, key, before)).FontColor(Muted);
                        });
                });
            }
        });
    }

    // A horizontal-bar distribution of the chart metric over the first ten rows, bars scaled to
    // the largest absolute value.
    private static void Chart(IContainer container, ReportSheet s)
    {
        // The chart metric is matched on the measure key (the tuple's first item); an unknown key
        // falls back to the first measure.
        var mi = s.Measures.ToList().FindIndex(m => m.Item1 == s.ChartMeasure);
        if (mi < 0) mi = 0;
        var (key, label, type) = s.Measures[mi];
        var rows = s.Rows.Take(10).ToList();
        // Scale is the largest absolute value among the charted rows, with nulls counted as 0. For
        // values 50, -200, 100 the max is 200, so -200 draws a full red bar and 50 a
        // quarter-length green one. An all-zero set is reset to 1 so every share comes out 0
        // instead of dividing by zero.
        var max = rows.Max(r => Math.Abs(r.Values[mi] ?? 0));
        if (max == 0) max = 1;
        container.Border(0.75f).BorderColor("#D1D5DB").Padding(8).Column(col =>
        {
            col.Spacing(3);
            col.Item().PaddingBottom(2).Text(label + " · " + s.Dimensions[0].Name).SemiBold();
            foreach (var r in rows)
            {
                var v = r.Values[mi] ?? 0;
                var share = (float)(Math.Abs(v) / max);
                col.Item().Row(row =>
                {
                    row.ConstantItem(150).PaddingRight(6)
                        .Text(r.Keys[0]).FontSize(8).ClampLines(1, "…");
                    row.RelativeItem().AlignMiddle().Height(8).Row(bar =>
                    {
                        // The bar and the grey track split the row by relative weight; the
                        // thresholds drop either piece when it would be a near-invisible sliver.
                        if (share > 0.001f) bar.RelativeItem(share).Background(v < 0 ? Bad : Green);
                        if (share < 0.999f) bar.RelativeItem(1 - share).Background("#EEF2EF");
                    });
                    // The printed value is the raw v, so a null shows as a formatted 0.
                    row.ConstantItem(80).AlignRight().Text(s.Format(type, key, v)).FontSize(8).SemiBold();
                });
            }
        });
    }

    private static void Table(IContainer container, ReportSheet s)
    {
        var compare = s.PreviousTotals is not null;
        container.Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                // The first dimension column gets weight 3.2 against 1.8 for later ones; measure
                // columns widen slightly in comparison mode to fit the change line.
                for (var i = 0; i < s.Dimensions.Count; i++) c.RelativeColumn(i == 0 ? 3.2f : 1.8f);
                foreach (var _ in s.Measures) c.RelativeColumn(compare ? 1.5f : 1.3f);
            });

            table.Header(h =>
            {
                foreach (var (_, label) in s.Dimensions)
                    h.Cell().Background(Green).PaddingVertical(5).PaddingHorizontal(4)
                        .Text(label).Bold().FontColor(Colors.White);
                foreach (var (_, label, _) in s.Measures)
                    h.Cell().Background(Green).PaddingVertical(5).PaddingHorizontal(4)
                        .AlignRight().Text(label).Bold().FontColor(Colors.White);
            });

            // Cells are added in row-major order, so each row must supply one key per dimension
            // and one value per measure to stay aligned with the column definition. Odd indexes
            // (second, fourth row) take the zebra fill.
            for (var i = 0; i < s.Rows.Count; i++)
            {
                // before holds this row's previous-period values and can be null, in which case b
                // is null for every measure.
                var (dims, values, before) = s.Rows[i];
                var fill = i % 2 == 1 ? Zebra : "#FFFFFF";
                foreach (var d in dims)
                    table.Cell().Element(c => c.Background(fill).BorderBottom(0.5f).BorderColor("#E5E7EB")
                        .PaddingVertical(4).PaddingHorizontal(4)).Text(d).ClampLines(2, "…");
                for (var m = 0; m < s.Measures.Count; m++)
                {
                    var (key, _, type) = s.Measures[m];
                    var v = values[m];
                    var b = before?[m];
                    table.Cell().Element(c => c.Background(fill).BorderBottom(0.5f).BorderColor("#E5E7EB")
                        .PaddingVertical(4).PaddingHorizontal(4)).AlignRight().Column(c =>
                        {
                            c.Item().AlignRight().Text(s.Format(type, key, v));
                            // The change sits below the value inside the same cell rather than in
                            // an extra column; it is skipped outside comparison mode or when
                            // Change yields nothing.
                            if (compare && ReportSheet.Change(type, v, b) is { } change)
                                c.Item().AlignRight().Text(ReportSheet.ChangeText(type, change))
                                    .FontSize(7).FontColor(Good(key, change) ? Green : Bad);
                        });
                }
            }

            // Totals row.
            for (var i = 0; i < s.Dimensions.Count; i++)
                table.Cell().Element(TotalCell).Text(i == 0 ? s.Texts["total"] : "").Bold();
            // The "total" label goes in the first dimension column; the remaining dimension cells
            // are still emitted empty so the measure totals land under their own headers.
            for (var m = 0; m < s.Measures.Count; m++)
            {
                var (key, _, type) = s.Measures[m];
                table.Cell().Element(TotalCell).AlignRight().Text(s.Format(type, key, s.Totals[m])).Bold();
            }
        });
    }

    /// <summary>
    /// Shared style for the totals row: tinted fill and a heavier green top rule separating it from
    /// the body.
    /// </summary>
    private static IContainer TotalCell(IContainer c) =>
        c.Background(TotalsFill).BorderTop(1.2f).BorderColor(Green).PaddingVertical(5).PaddingHorizontal(4);

    // A metric is "good" when it rises, unless it is one where lower is better, which inverts
    // the sense of the arrow.
    private static bool Good(string key, decimal change) =>
        (change > 0) != ReportSheet.LowerIsBetter.Contains(key);
}
