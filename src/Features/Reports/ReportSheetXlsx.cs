using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using TelvoBex.Domain;

namespace TelvoBex.Features.Reports;

/// <summary>
/// The report as a .xlsx workbook: one sheet named for the report's title, a title block, the
/// tables with their comparison columns, and the change column coloured green when it's good for
/// the business and red when it isn't.
/// Built by hand, down to the zip and XML: .xlsx isn't much more than that, this needs no
/// spreadsheet library, and nothing here opens one at runtime.
/// </summary>
public static class ReportSheetXlsx
{
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
    private static readonly XNamespace Ct = "http://schemas.openxmlformats.org/package/2006/content-types";

    // Cell formats, indexes into styles.xml's cellXfs. A data row's format plus one is its
    // zebra-striped twin. The change column tints green when good and red when it isn't; xlsx
    // colours are ARGB.
    private const int Title = 1, Subtitle = 2, Head = 3, HeadRight = 4, Text = 5;
    private const int Money = 7, Qty = 9, Percent = 11, Whole = 13;
    private const int ChangeGood = 15, ChangeBad = 17;
    private const int TotalText = 19, TotalMoney = 20, TotalQty = 21, TotalPercent = 22, TotalWhole = 23;
    private const int Note = 24, ChangeFlat = 25;
    private const int TotalGood = 27, TotalBad = 28, TotalFlat = 29;
    private const int PointsOffset = 15; // from the change formats to their percentage-point copies

    /// <summary>The row the column headers sit on — the AutoFilter starts on it and the pane freezes below it.</summary>
    private const int HeaderRow = 5;

    public static byte[] Render(ReportSheet sheet)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            Write(zip, "[Content_Types].xml", new XElement(Ct + "Types",
                new XElement(Ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(Ct + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                new XElement(Ct + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
                new XElement(Ct + "Override", new XAttribute("PartName", "/xl/styles.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml")),
                new XElement(Ct + "Override", new XAttribute("PartName", "/xl/worksheets/sheet1.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"))));
            Write(zip, "_rels/.rels", new XElement(P + "Relationships", new XElement(P + "Relationship",
                new XAttribute("Id", "rId1"), new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"), new XAttribute("Target", "xl/workbook.xml"))));
            Write(zip, "xl/workbook.xml", new XElement(S + "workbook", new XAttribute(XNamespace.Xmlns + "r", R.NamespaceName),
                new XElement(S + "sheets", new XElement(S + "sheet", new XAttribute("name", SheetName(sheet.Title)), new XAttribute("sheetId", 1), new XAttribute(R + "id", "rId1")))));
            Write(zip, "xl/_rels/workbook.xml.rels", new XElement(P + "Relationships",
                new XElement(P + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet"), new XAttribute("Target", "worksheets/sheet1.xml")),
                new XElement(P + "Relationship", new XAttribute("Id", "rId2"), new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles"), new XAttribute("Target", "styles.xml"))));
            Write(zip, "xl/styles.xml", Styles());
            Write(zip, "xl/worksheets/sheet1.xml", Worksheet(sheet));
        }
        return stream.ToArray();
    }

    /// <summary>
    /// One column per dimension (the first one — the row labels — wider), then per measure the
    /// amount, then — when the period has a comparison — the comparison amount and its change,
    /// which is the colour-coded one.
    /// </summary>
    private static List<Col> Columns(ReportSheet s)
    {
        var hasComparison = s.PreviousTotals is not null;
        var columns = new List<Col>();
        for (var d = 0; d < s.Dimensions.Count; d++)
        {
            var i = d;
            columns.Add(new Col(s.Dimensions[d].Item2, d == 0 ? 34 : 22,
                r => (s.Rows[r].Item1[i], Text),
                (d == 0 ? s.Texts["total"] : null, TotalText)));
        }
        for (var m = 0; m < s.Measures.Count; m++)
        {
            var i = m;
            var (key, label, type) = s.Measures[m];
            var (style, totalStyle) = type switch
            {
                "money" => (Money, TotalMoney),
                "qty" => (Qty, TotalQty),
                "percent" => (Percent, TotalPercent),
                _ => (Whole, TotalWhole)
            };
            columns.Add(new Col(label, 15, r => (s.Rows[r].Item2[i], style), (s.Totals[i], totalStyle)));
            if (!hasComparison)
                continue;
            columns.Add(new Col(label + " (" + s.Texts["previous"] + ")", 15,
                r => (s.Rows[r].Item3?[i], style), (s.PreviousTotals![i], totalStyle)));
            var points = type == "percent" ? PointsOffset : 0;
            var change = ReportSheet.Change(type, s.Totals[i], s.PreviousTotals![i]);
            columns.Add(new Col(label + ": " + s.Texts["change"], 13,
                r =>
                {
                    var value = ReportSheet.Change(type, s.Rows[r].Item2[i], s.Rows[r].Item3?[i]);
                    return (value, ChangeStyle(value));
                },
                (change, ChangeStyle(change, total: true))));

            // green when it's good news for the business, red when it isn't; a change that
            // didn't move anything stays grey.
            int ChangeStyle(decimal? change, bool total = false)
            {
                if (change is null || change == 0)
                    return points + (total ? TotalFlat : ChangeFlat);
                return points + ((change > 0) == ReportSheet.LowerIsBetter.Contains(key) ? (total ? TotalBad : ChangeBad) : (total ? TotalGood : ChangeGood));
            }
        }

        return columns;
    }

    private static XElement Worksheet(ReportSheet s)
    {
        var columns = Columns(s);
        var lastColumn = ColumnName(columns.Count);
        var rows = new List<XElement>
        {
            Row(1, new (object Value, int Style)[] { (s.Title, Title) }, height: Note),
            Row(2, new (object Value, int Style)[] { (string.Join(" · ", new[] { s.Business, s.Texts["period"] + ": " + s.Period, s.ComparedWith is null ? null : s.Texts["comparedWith"] + " " + s.ComparedWith }.Where(x => !string.IsNullOrWhiteSpace(x))), Subtitle) }),
            Row(3, new (object Value, int Style)[] { (s.Texts["generated"] + ": " + s.Generated, Subtitle) })
        };
        if (s.Note is not null)
        {
            rows.Add(Row(4, new (object Value, int Style)[] { (s.Note, Note) }));
        }

        rows.Add(Row(HeaderRow, columns.Select((c, i) => ((object)c.Header, i < s.Dimensions.Count ? Head : HeadRight)).ToList(), height: 30));
        for (var r = 0; r < s.Rows.Count; r++)
        {
            var zebra = r % 2 == 1 ? 1 : 0;
            rows.Add(Row(HeaderRow + 1 + r, columns.Select((c, i) =>
            {
                var (value, style) = c.Cell(r);
                return ((object)value, style + zebra);
            }).ToList()));
        }

        var totalRow = HeaderRow + 1 + s.Rows.Count;
        if (s.Dimensions.Count > 0)
            rows.Add(Row(totalRow, columns.Select((c, i) => ((object)c.Total.Value, c.Total.Style)).ToList(), height: TotalMoney));

        var firstRow = HeaderRow + 1;
        var lastDataRow = Math.Max(HeaderRow, totalRow - 1);
        // Frozen through the header, and the label columns, so the figures scroll under them.
        var frozenThrough = firstRow - 1;
        var sheetContent = new List<object>
        {
                new XElement(S + "sheetPr", new XElement(S + "pageSetUpPr", new XAttribute("fitToPage", 1))),
                new XElement(S + "dimension", new XAttribute("ref", $"A1:{lastColumn}{totalRow}")),
                new XElement(S + "sheetViews", new XElement(S + "sheetView",
                    new XAttribute("workbookViewId", 0), new XAttribute("showGridLines", 0),
                    new XElement(S + "pane",
                        s.Dimensions.Count > 0 ? new XAttribute("xSplit", s.Dimensions.Count) : null,
                        new XAttribute("ySplit", frozenThrough),
                        new XAttribute("topLeftCell", $"{ColumnName(s.Dimensions.Count + 1)}{firstRow}"),
                        new XAttribute("activePane", "bottomRight"), new XAttribute("state", "frozen")))),
                new XElement(S + "cols",
                    columns.Select((c, i) => new XElement(S + "col",
                        new XAttribute("min", i + 1), new XAttribute("max", i + 1),
                        new XAttribute("width", c.Width.ToString(System.Globalization.CultureInfo.InvariantCulture)), new XAttribute("customWidth", 1)))),
                new XElement(S + "sheetData", rows)
        };
        if (s.Rows.Count > 0)
            sheetContent.Add(new XElement(S + "autoFilter", new XAttribute("ref", $"A{HeaderRow}:{lastColumn}{lastDataRow}")));
        sheetContent.Add(new XElement(S + "mergeCells",
                new XElement(S + "mergeCell", new XAttribute("ref", "A1:" + lastColumn + "1")),
                new XElement(S + "mergeCell", new XAttribute("ref", "A2:" + lastColumn + "2")),
                new XElement(S + "mergeCell", new XAttribute("ref", "A3:" + lastColumn + "3")),
                s.Note is null ? null : new XElement(S + "mergeCell", new XAttribute("ref", "A4:" + lastColumn + "4"))));
        sheetContent.Add(new XElement(S + "pageMargins",
                new XAttribute("left", 0.5), new XAttribute("right", 0.5), new XAttribute("top", 0.6), new XAttribute("bottom", 0.6), new XAttribute("header", 0.3), new XAttribute("footer", 0.3)));
        sheetContent.Add(new XElement(S + "pageSetup",
                new XAttribute("paperSize", 9), new XAttribute("orientation", columns.Count > 6 ? "landscape" : "portrait"), new XAttribute("fitToWidth", 1), new XAttribute("fitToHeight", 0)));
        return new XElement(S + "worksheet", new XAttribute(XNamespace.Xmlns + "r", R.NamespaceName), sheetContent);
    }

    /// <summary>A row's cells; a cell without a value keeps its style but gets no content.</summary>
    private static XElement Row(int index, IReadOnlyList<(object Value, int Style)> cells, double? height = null)
        => new(S + "row",
            new XAttribute("r", index),
            height is null ? null : new XAttribute("ht", height.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            height is null ? null : new XAttribute("customHeight", 1),
            cells.Select((c, i) => Cell($"{ColumnName(i + 1)}{index}", c.Value, c.Style)));

    private static XElement Cell(string @ref, object? value, int style)
    {
        if (value is decimal number)
            return new XElement(S + "c", new XAttribute("r", @ref), new XAttribute("s", style),
                new XElement(S + "v", number.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        if (value is null)
            return new XElement(S + "c", new XAttribute("r", @ref), new XAttribute("s", style));
        return new XElement(S + "c", new XAttribute("r", @ref), new XAttribute("t", "inlineStr"), new XAttribute("s", style),
            new XElement(S + "is", new XElement(S + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), Clean(value.ToString()!))));
    }

    // XML takes tab, newline and carriage return, but none of the other C0 controls, nor
    // U+FFFE and U+FFFF.
    private static string Clean(string text) => new(text.Where(IsValidXmlChar).ToArray());
    private static bool IsValidXmlChar(char c) => c is '\t' or '\n' or '\r' || (c >= ' ' && c is not '\uFFFE' and not '\uFFFF');

    private sealed record Col(string Header, double Width, Func<int, (object? Value, int Style)> Cell, (object? Value, int Style) Total);

    /// <summary>
    /// The workbook's styles, fixed: money in euros, percent, whole numbers, a signed percent change
    /// and its percentage-point twin (<c>+1.5 pp</c> — a plain percentage format would say
    /// <c>150%</c> against a 1.5 in the cell). Rows alternate fill; the change column's font is
    /// green when it's good for the business, red when it isn't, and grey when it didn't move.
    /// </summary>
    private static XElement Styles()
    {
        var numFmts = new XElement(S + "numFmts", new XAttribute("count", 5),
            new XElement(S + "numFmt", new XAttribute("numFmtId", 168), new XAttribute("formatCode", "\"+\"0.0\" pp\";\"−\"0.0\" pp\";0.0\" pp\"")),
            new XElement(S + "numFmt", new XAttribute("numFmtId", 164), new XAttribute("formatCode", "#,##0.00\\ \"€\";-#,##0.00\\ \"€\"")),
            new XElement(S + "numFmt", new XAttribute("numFmtId", 165), new XAttribute("formatCode", "0.0\"%\"")),
            new XElement(S + "numFmt", new XAttribute("numFmtId", 166), new XAttribute("formatCode", "#,##0")),
            new XElement(S + "numFmt", new XAttribute("numFmtId", 167), new XAttribute("formatCode", "\"+\"0.0\"%\";\"−\"0.0\"%\";0.0\"%\"")));
        var fonts = new XElement(S + "fonts", new XAttribute("count", 10),
            /* 0 normal */ Font(),
            /* 1 title */ Font(bold: true, size: 15, color: "FF064E3B"),
            /* 2 subtitle, a change that didn't move */ Font(size: 10, color: "FF6B7280"),
            /* 3 header */ Font(bold: true, color: "FFFFFFFF"),
            /* 4 total */ Font(bold: true),
            /* 5 note */ Font(size: 10, color: "FF92400E", italic: true),
            /* 6 */ Font(color: "FF047857"), // change, good
            /* 7 */ Font(color: "FFB91C1C"), // change, bad
            /* 8 */ Font(bold: true, color: "FF047857"),
            /* 9 */ Font(bold: true, color: "FFB91C1C"));
        var fills = new XElement(S + "fills", new XAttribute("count", 5),
            /* 0 none, 1 gray125 (the spec's two) */ Fill(null),
            new XElement(S + "fill", new XElement(S + "patternFill", new XAttribute("patternType", "gray125"))),
            /* 2 header */ Fill(""),
            /* 3 zebra */ Fill(""),
            /* 4 total */ Fill(""));
        var borders = new XElement(S + "borders", new XAttribute("count", 3),
            /* 0 */ Border(),
            /* 1 rows */ Border(bottom: "thin"),
            /* 2 totals */ Border(top: "medium"));
        // 0 plain; 1–4 the title block and the headers; 5–18 the data cells, each followed by its
        // zebra twin, the change column's green and red among them; 19–23 the total row; 24 the
        // note; 25–29 the change that didn't move and the total row's change cells.
        var xfs = new List<XElement>
        {
            Xf(0, 0, 0, 0), Xf(0, 1, 0, 0), Xf(0, 2, 0, 0), Xf(0, 3, 2, 0, align: "left", wrap: true), Xf(0, 3, 2, 0, align: "right", wrap: true),
            Xf(0, 0, 0, 1), Xf(0, 0, 3, 1), Xf(164, 0, 0, 1), Xf(164, 0, 3, 1), Xf(0, 0, 0, 1), Xf(0, 0, 3, 1), Xf(165, 0, 0, 1), Xf(165, 0, 3, 1), Xf(166, 0, 0, 1), Xf(166, 0, 3, 1),
            Xf(167, 6, 0, 1), Xf(167, 6, 3, 1), Xf(167, 7, 0, 1), Xf(167, 7, 3, 1),
            Xf(0, 4, 4, 2), Xf(164, 4, 4, 2), Xf(0, 4, 4, 2), Xf(165, 4, 4, 2), Xf(166, 4, 4, 2),
            Xf(0, 5, 0, 0, wrap: true), // the note above the tables
            Xf(167, 2, 0, 1), Xf(167, 2, 3, 1), // the change on a row where it didn't move
            Xf(167, 8, 4, 2), Xf(167, 9, 4, 2), Xf(167, 4, 4, 2) // the total row's change cells: good/bad/flat
        };
        // 30–44: 15–29 over again, with the change in percentage points — a percent measure's change
        foreach (var xf in xfs.Skip(ChangeGood).Take(PointsOffset).ToList())
        {
            var copy = new XElement(xf);
            if ((int?)copy.Attribute("numFmtId") == 167)
                copy.SetAttributeValue("numFmtId", 168);
            xfs.Add(copy);
        }
        return new XElement(S + "styleSheet", numFmts, fonts, fills, borders,
            new XElement(S + "cellStyleXfs", new XAttribute("count", 1),
                new XElement(S + "xf", new XAttribute("numFmtId", 0), new XAttribute("fontId", 0), new XAttribute("fillId", 0), new XAttribute("borderId", 0))),
            new XElement(S + "cellXfs", new XAttribute("count", xfs.Count), xfs));
    }

    private static XElement Font(bool bold = false, double size = 11, string? color = null, bool italic = false)
        => new(S + "font", bold ? new XElement(S + "b") : null, italic ? new XElement(S + "i") : null,
            new XElement(S + "sz", new XAttribute("val", size.ToString(System.Globalization.CultureInfo.InvariantCulture))),
            color is null ? null : new XElement(S + "color", new XAttribute("rgb", color)),
            new XElement(S + "name", new XAttribute("val", "Calibri")));

    private static XElement Fill(string? rgb) => rgb is null
        ? new XElement(S + "fill", new XElement(S + "patternFill", new XAttribute("patternType", "none")))
        : new XElement(S + "fill", new XElement(S + "patternFill", new XAttribute("patternType", "solid"), new XElement(S + "fgColor", new XAttribute("rgb", rgb)), new XElement(S + "bgColor", new XAttribute("indexed", "64"))));

    /// <summary>A border line — a thin light bottom rule under the rows, a medium emerald top one above the totals.</summary>
    private static XElement Border(string? top = null, string? bottom = null)
        => new(S + "border", new XElement(S + "left"), new XElement(S + "right"),
            top is null ? new XElement(S + "top") : new XElement(S + "top", new XAttribute("style", top), new XElement(S + "color", new XAttribute("rgb", "FF047857"))),
            bottom is null ? new XElement(S + "bottom") : new XElement(S + "bottom", new XAttribute("style", bottom), new XElement(S + "color", new XAttribute("rgb", "FFE5E7EB"))),
            new XElement(S + "diagonal"));

    private static XElement Xf(int numFmt, int font, int fill, int border, string? align = null, bool wrap = false)
        => new(S + "xf", new XAttribute("numFmtId", numFmt), new XAttribute("fontId", font), new XAttribute("fillId", fill), new XAttribute("borderId", border),
            new XAttribute("xfId", 0), new XAttribute("applyNumberFormat", 1), new XAttribute("applyFont", 1), new XAttribute("applyFill", 1), new XAttribute("applyBorder", 1),
            (align is null && !wrap) ? null : new XAttribute("applyAlignment", 1),
            (align is null && !wrap) ? null : new XElement(S + "alignment", align is null ? null : new XAttribute("horizontal", align), new XAttribute("vertical", "center"), wrap ? new XAttribute("wrapText", 1) : null));

    private static void Write(ZipArchive zip, string path, XElement root)
    {
        using var stream = zip.CreateEntry(path, CompressionLevel.Fastest).Open();
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Declaration?.ToString()
                     + root.ToString(SaveOptions.DisableFormatting));
    }

    /// <summary>1 → A, 27 → AA — the letters Excel names its columns with.</summary>
    private static string ColumnName(int index)
    {
        var name = "";
        for (; index > 0; index /= 26)
        {
            index--;
            name = (char)('A' + index % 26) + name;
        }

        return name;
    }

    /// <summary>What the sheet is called — the report's title, with nothing a sheet name isn't allowed (: \ / ? * [ ]), at most 31 characters.</summary>
    private static string SheetName(string title)
    {
        var name = new string(title.Where(c => c is not (':' or '\\' or '/' or '?' or '*' or '[' or ']')).ToArray()).Trim();
        if (name.Length == 0)
            name = "Raporti";
        return name.Length > 31 ? name[..31] : name;
    }
}
