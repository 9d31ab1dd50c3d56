/*
 * Turns a ReportDocument into the bytes of an XLSX workbook. Summary, Operators, Groups and
 * Coupons each fill an in-memory Sheet: rows of styled cells plus merges, widths, frozen rows,
 * filter and print settings. Build then writes every package part into a ZIP held in memory:
 * content types, relationships, the workbook with tab names and print titles, one shared style
 * sheet, and one worksheet part per Sheet. A cell's style number is an index into the cellXfs list
 * that Styles builds, so the style constants and that list must stay in the same order.
 */
namespace TelvoBex.Application.Reports;

using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

/// <summary>
/// Builds the XLSX version of a report straight from a <see cref="ReportDocument"/>.
///
/// The file is an OOXML package - a ZIP carrying XML parts - written by hand with LINQ to XML.
/// Numbers are stored as numbers, money in euros from the minor units, and the totals of the
/// VAT, payment, operator and group tables are written as SUM formulas together with their
/// computed value, so a reader that ignores formulas still shows the same figure.
/// </summary>
internal static class ReportXlsx
{
    /// <summary>
    /// SpreadsheetML main namespace, used for the workbook, worksheet and style-sheet elements; R
    /// is needed only for the r:id attribute that links a workbook sheet to its relationship.
    /// </summary>
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// P is used for both .rels parts and Ct for [Content_Types].xml; each part must use its own
    /// namespace or the package will not open.
    /// </summary>
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
    private static readonly XNamespace Ct = "http://schemas.openxmlformats.org/package/2006/content-types";

    // Cell styles - indices into cellXfs, a fixed table shared by every sheet.
    //  0 default - 1 title - 2 subtitle/meta - 3 section block - 4 column head -
    //  5 column head alignment right - 6 text - 7 text shade -
    //  8 money - 9 money shade -
    // 10 whole number - 11 whole number shade -
    // 12 percent - 13 percent shade -
    // 14 column total alignment left - 15 column total money - 16 column total whole -
    // 17 column total percent - 18 key label
    private const int Title = 1, Subtitle = 2, Block = 3, Head = 4, HeadRight = 5, Text = 6,
        Money = 8, Whole = 10, Percent = 12, TotalText = 14, TotalMoney = 15, TotalWhole = 16,
        TotalPercent = 17, Label = 18;

    /// <summary>
    /// Packs the four sheets - Përmbledhje, Sipas operatorit, Grupimi, Kuponët - from the
    /// report document.
    /// </summary>
    public static byte[] Build(ReportDocument doc)
    {
        // The position in this list fixes each sheet's numbering: index i becomes part
        // sheet{i+1}.xml, relationship rId{i+1}, sheetId i+1 and localSheetId i. The first entry
        // becomes the selected tab.
        var sheets = new List<Sheet> { Summary(doc), Operators(doc), Groups(doc), Coupons(doc) };

        // The stream is declared outside the archive block, and the archive is created with
        // leaveOpen, so the bytes are still readable after the archive is disposed.
        using var stream = new MemoryStream();
        // The archive writes its central directory when it is disposed. The inner block must
        // therefore close before ToArray runs, or the returned bytes would not be a complete ZIP.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Sheet names are sanitized once, so the tab and its Print_Titles name match.
            var names = sheets.Select((s, i) => SanitizeSheetName(s.Name, i)).ToList();

            // [Content_Types].xml - one declaration per part, the rule of the package.
            var types = new XElement(Ct + "Types",
                new XElement(Ct + "Default",
                    new XAttribute("Extension", "rels"),
                    new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(Ct + "Default",
                    new XAttribute("Extension", "xml"),
                    new XAttribute("ContentType", "application/xml")),
                new XElement(Ct + "Override",
                    new XAttribute("PartName", "/xl/workbook.xml"),
                    new XAttribute("ContentType",
                        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
                new XElement(Ct + "Override",
                    new XAttribute("PartName", "/xl/styles.xml"),
                    new XAttribute("ContentType",
                        "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml")));
            // One Override per worksheet, numbered from 1, so the part names match the paths
            // written by the loop at the end of the block.
            for (var i = 1; i <= sheets.Count; i++)
            {
                types.Add(new XElement(Ct + "Override",
                    new XAttribute("PartName", $"/xl/worksheets/sheet{i}.xml"),
                    new XAttribute("ContentType",
                        "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")));
            }
            // Write adds each part as a ZIP entry as soon as it is built. The order of the entries
            // does not matter to the package; only the names and relationships do.
            Write(zip, "[Content_Types].xml", types);

            // _rels/.rels
            Write(zip, "_rels/.rels", new XElement(P + "Relationships",
                new XElement(P + "Relationship",
                    new XAttribute("Id", "rId1"),
                    new XAttribute("Type",
                        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"),
                    new XAttribute("Target", "xl/workbook.xml"))));

            // xl/workbook.xml - the sheets in the order they were built.
            var workbook = new XElement(S + "workbook",
                new XAttribute(XNamespace.Xmlns + "r", R.NamespaceName),
                new XElement(S + "sheets",
                    sheets.Select((_, i) => new XElement(S + "sheet",
                        new XAttribute("name", names[i]),
                        new XAttribute("sheetId", i + 1),
                        new XAttribute(R + "id", $"rId{i + 1}")))));
            // Collects one _xlnm.Print_Titles defined name for each sheet that sets
            // PrintTitleRows. localSheetId is the zero-based tab index, unlike the one-based
            // sheetId.
            var titled = new List<XElement>();
            for (var i = 0; i < sheets.Count; i++)
            {
                if (sheets[i].PrintTitleRows == null)
                {
                    continue;
                }
                // The reference quotes the sanitized tab name and doubles any single quote inside
                // it. For the coupons tab with its header on row 4, this gives 'Kuponët'!$1:$4.
                titled.Add(new XElement(S + "definedName",
                    new XAttribute("name", "_xlnm.Print_Titles"),
                    new XAttribute("localSheetId", i),
                    "'" + names[i].Replace("'", "''", StringComparison.Ordinal) + "'!"
                    + sheets[i].PrintTitleRows));
            }
            // definedNames is only added when at least one sheet asked for print titles. Here only
            // the coupons sheet sets PrintTitleRows.
            if (titled.Count > 0)
            {
                workbook.Add(new XElement(S + "definedNames", titled));
            }
            Write(zip, "xl/workbook.xml", workbook);

            // xl/_rels/workbook.xml.rels
            var rels = new XElement(P + "Relationships");
            // The ids rId1..rIdN must match the r:id values written in workbook.xml, and the
            // targets must match the worksheet entry names.
            for (var i = 1; i <= sheets.Count; i++)
            {
                rels.Add(new XElement(P + "Relationship",
                    new XAttribute("Id", $"rId{i}"),
                    new XAttribute("Type",
                        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet"),
                    new XAttribute("Target", $"worksheets/sheet{i}.xml")));
            }
            // The styles relationship has its own id, rIdStyles, so it cannot clash with the
            // numbered sheet ids however many sheets there are.
            rels.Add(new XElement(P + "Relationship",
                new XAttribute("Id", "rIdStyles"),
                new XAttribute("Type",
                    "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles"),
                new XAttribute("Target", "styles.xml")));
            Write(zip, "xl/_rels/workbook.xml.rels", rels);

            Write(zip, "xl/styles.xml", Styles());

            for (var i = 0; i < sheets.Count; i++)
            {
                // Only the first sheet is written with tabSelected, so the workbook opens on
                // Përmbledhje.
                Write(zip, $"xl/worksheets/sheet{i + 1}.xml", Worksheet(sheets[i], i == 0));
            }
        }
        // Runs after the archive has been disposed and has flushed its directory into the
        // still-open memory stream.
        return stream.ToArray();
    }

    // --- sheets -------------------------------------------------------------

    private static IEnumerable<Cell> Header(params (string Title, bool AlignRight)[] cols) =>
        cols.Select(c => new Cell(c.Title, c.AlignRight ? HeadRight : Head));

    /// <summary>
    /// The three heading lines of a tab: its title, the business with the report title (or the
    /// report title alone when there is no business), and the period with the generation time.
    /// </summary>
    private static void Top(Sheet sh, ReportDocument doc, string title, int cols)
    {
        // Add returns the one-based number of the row it appended, and the merge is built from it
        // across all cols columns. With cols 10 the first row merges A1:J1.
        var r = sh.Add([new Cell(title, Title)], 26);
        sh.Merges.Add($"A{r}:{ColumnName(cols)}{r}");
        // An empty business name leaves only the report title, so no leading separator appears.
        r = sh.Add([new Cell(doc.Business.Length == 0 ? doc.Title : doc.Business + " · " + doc.Title, Subtitle)]);
        sh.Merges.Add($"A{r}:{ColumnName(cols)}{r}");
        r = sh.Add([new Cell("Periudha: " + doc.PeriodLabel + " · Gjeneruar: " + doc.GeneratedAt, Subtitle)]);
        sh.Merges.Add($"A{r}:{ColumnName(cols)}{r}");
    }

    /// <summary>
    /// Builds the portrait summary sheet in columns A to D: a header block, then three tables
    /// (totals, VAT by letter and payments by method), separated by blank rows.
    /// </summary>
    private static Sheet Summary(ReportDocument doc)
    {
        var sh = new Sheet("Përmbledhje");
        // A section band is four Block cells rather than a merge, so the fill runs across A to D.
        // AutoWidths skips these cells, so long headings do not widen column A.
        void Heading(string text)
        {
            sh.Add([new Cell(text, Block), new Cell(null, Block), new Cell(null, Block), new Cell(null, Block)], 20);
        }

        // Header block: title, business/tax id, period, generated at.
        var r = sh.Add([new Cell(doc.Title, Title)], 28);
        sh.Merges.Add($"A{r}:D{r}");
        // The business line is added only when a name exists, so every later row number depends on
        // this branch. That is why the VAT and payment ranges are read from Rows.Count and not
        // fixed.
        if (doc.Business.Length > 0)
        {
            r = sh.Add([new Cell(doc.Business, Label)]);
            sh.Merges.Add($"A{r}:D{r}");
        }
        r = sh.Add([new Cell("Periudha: " + doc.PeriodLabel, Subtitle)]);
        sh.Merges.Add($"A{r}:D{r}");
        r = sh.Add([new Cell("Gjeneruar: " + doc.GeneratedAt, Subtitle)]);
        sh.Merges.Add($"A{r}:D{r}");
        sh.Blank();

        Heading("Totalet");
        sh.Add(Header(("Zëri", false), ("Numri", true), ("Shuma (€)", true)));
        var t = doc.Totals;
        // The coupon count has no amount, but the empty cell still carries the Money style so the
        // row's bottom border runs through column C.
        sh.Add([new Cell("Kuponë gjithsej", Text), new Cell((decimal)t.Coupons, Whole), new Cell(null, Money)]);
        sh.Add([new Cell("Shitje", Text), new Cell((decimal)t.Sales, Whole), new Cell(Eur(t.SalesMinor), Money)]);
        sh.Add([new Cell("Kthime", Text), new Cell((decimal)t.Returns, Whole), new Cell(Eur(t.ReturnsMinor), Money)]);
        sh.Add([new Cell("Anulime", Text), new Cell((decimal)t.Cancels, Whole), new Cell(Eur(t.CancelsMinor), Money)]);
        // The net figure is taken from the document's NetMinor and is not worked out here from the
        // lines above. Its count cell is left empty but styled as a total.
        sh.Add([new Cell("Neto (shitje − kthime − anulime)", TotalText),
            new Cell(null, TotalWhole), new Cell(Eur(t.NetMinor), TotalMoney)]);
        sh.Add([new Cell("TVSH", Text), new Cell(null, Whole), new Cell(Eur(t.TaxMinor), Money)]);
        sh.Blank();

        Heading("TVSH sipas shkronjës");
        sh.Add(Header(("Shkronja", false), ("Baza (€)", true), ("TVSH (€)", true), ("Bruto (€)", true)));
        // The next Add appends after the current last row, so Rows.Count + 1 is the row number the
        // first VAT line will get.
        var firstVat = sh.Rows.Count + 1;
        foreach (var v in doc.Vat)
        {
            sh.Add([new Cell(v.Letter, Text), new Cell(Eur(v.BaseMinor), Money), new Cell(Eur(v.TaxMinor), Money),
                new Cell(Eur(v.GrossMinor), Money)]);
        }
        // With no VAT lines, lastVat is firstVat - 1. Sum then writes the plain value 0 instead of
        // a formula over an inverted range.
        var lastVat = sh.Rows.Count;
        // Each SUM spans exactly the VAT lines above, and its cached value is the same total added
        // up in euros here. For lines of 10.00 and 2.50 in column B, it writes SUM(B9:B10) with
        // value 12.50, assuming the lines sit on rows 9 and 10.
        sh.Add([new Cell("Gjithsej", TotalText), new Cell(Sum("B", firstVat, lastVat, doc.Vat.Sum(v => Eur(v.BaseMinor))), TotalMoney),
            new Cell(Sum("C", firstVat, lastVat, doc.Vat.Sum(v => Eur(v.TaxMinor))), TotalMoney),
            new Cell(Sum("D", firstVat, lastVat, doc.Vat.Sum(v => Eur(v.GrossMinor))), TotalMoney)]);
        sh.Blank();

        Heading("Pagesat sipas metodës");
        sh.Add(Header(("Metoda", false), ("Shuma (€)", true)));
        var firstPay = sh.Rows.Count + 1;
        foreach (var p in doc.Payments)
        {
            sh.Add([new Cell(p.Method, Text), new Cell(Eur(p.AmountMinor), Money)]);
        }
        var lastPay = sh.Rows.Count;
        sh.Add([new Cell("Gjithsej", TotalText),
            new Cell(Sum("B", firstPay, lastPay, doc.Payments.Sum(p => Eur(p.AmountMinor))), TotalMoney)]);

        // Fixed widths mean Worksheet does not call AutoWidths for this sheet.
        sh.Widths = [34, 16, 16, 16];
        sh.Landscape = false;
        return sh;
    }

    /// <summary>
    /// Builds the landscape operator sheet with ten columns, A to J: one shaded-or-plain row per
    /// operator, then a total row of SUM formulas.
    /// </summary>
    private static Sheet Operators(ReportDocument doc)
    {
        // Each operator's share is its net over the total net; a zero total gives a zero share.
        var sh = new Sheet("Sipas operatorit");
        Top(sh, doc, "Shitjet sipas operatorit", 10);
        var head = sh.Add(Header(("Operatori", false), ("Kuponë", true), ("Shitje (nr)", true), ("Shitje (€)", true),
            ("Kthime (nr)", true), ("Kthime (€)", true), ("Anulime (nr)", true), ("Anulime (€)", true),
            ("Neto (€)", true), ("Pjesa e netos", true)), 30);
        // first and last are worked out before any operator row is added, from the header row
        // number and the operator count. With no operators, last equals head, which is below
        // first, so every total falls back to a plain value.
        var first = head + 1;
        // The total net stays in minor units, so each share below is a ratio of whole cents.
        var totalNet = doc.Operators.Sum(o => o.NetMinor);
        var last = head + doc.Operators.Count;
        // A total cell: a SUM formula over the operator rows, stored with its computed value.
        Cell TotalCell(string col, Func<ReportOperatorRow, decimal> v, int style) =>
            new(Sum(col, first, last, doc.Operators.Sum(v)), style);
        for (var i = 0; i < doc.Operators.Count; i++)
        {
            var o = doc.Operators[i];
            // shade is 0 or 1 and is added to a base style. This relies on each shaded style
            // sitting right after its plain one in cellXfs (Text 6 → 7, Money 8 → 9, and so on),
            // which gives alternating row fills.
            var shade = i % 2;
            sh.Add([new Cell(o.Operator, Text + shade),
                new Cell((decimal)o.Coupons, Whole + shade), new Cell((decimal)o.Sales, Whole + shade),
                new Cell(Eur(o.SalesMinor), Money + shade), new Cell((decimal)o.Returns, Whole + shade),
                new Cell(Eur(o.ReturnsMinor), Money + shade), new Cell((decimal)o.Cancels, Whole + shade),
                new Cell(Eur(o.CancelsMinor), Money + shade), new Cell(Eur(o.NetMinor), Money + shade),
                new Cell(totalNet == 0 ? 0m : Math.Round((decimal)o.NetMinor / totalNet, 4), Percent + shade)]);
        }
        sh.Add([new Cell("Gjithsej", TotalText), TotalCell("B", o => o.Coupons, TotalWhole),
            TotalCell("C", o => o.Sales, TotalWhole), TotalCell("D", o => Eur(o.SalesMinor), TotalMoney),
            TotalCell("E", o => o.Returns, TotalWhole), TotalCell("F", o => Eur(o.ReturnsMinor), TotalMoney),
            TotalCell("G", o => o.Cancels, TotalWhole), TotalCell("H", o => Eur(o.CancelsMinor), TotalMoney),
            TotalCell("I", o => Eur(o.NetMinor), TotalMoney),
            new Cell(doc.Operators.Count == 0 ? null : new Fx($"SUM(J{first}:J{last})",
                doc.Operators.Sum(o => totalNet == 0 ? 0 : Math.Round((decimal)o.NetMinor / totalNet, 4))),
                TotalPercent)], 20);
        // Freezing up to the header row keeps the three title lines and the column heads in view
        // while scrolling.
        sh.FreezeRows = head;
        if (doc.Operators.Count > 0)
        {
            // The filter runs from the header to the last operator row and leaves out the total
            // row, so sorting or filtering never moves the total.
            sh.Filter = $"A{head}:J{last}";
        }
        sh.Landscape = true;
        return sh;
    }

    /// <summary>
    /// Builds the five-column turnover sheet, one row per group key plus a SUM total row. Landscape
    /// is left unset, so it prints portrait.
    /// </summary>
    private static Sheet Groups(ReportDocument doc)
    {
        // Turnover per group (hour, day or month), with a total row of SUM formulas.
        var sh = new Sheet("Grupimi");
        // Top merges the three title rows across A to E to match the five data columns.
        Top(sh, doc, "Qarkullimi sipas orës / ditës / muajit", 5);
        var head = sh.Add(Header(("Grupi", false), ("Kuponë", true), ("Totali (€)", true), ("TVSH (€)", true),
            ("Neto (€)", true)), 30);
        for (var i = 0; i < doc.Groups.Count; i++)
        {
            var g = doc.Groups[i];
            var shade = i % 2;
            sh.Add([new Cell(g.Key, Text + shade), new Cell((decimal)g.Coupons, Whole + shade),
                new Cell(Eur(g.TotalMinor), Money + shade), new Cell(Eur(g.TaxMinor), Money + shade),
                new Cell(Eur(g.NetMinor), Money + shade)]);
        }
        // firstRow and lastRow follow the same rule as the operator sheet. No groups makes lastRow
        // fall below firstRow, and Sum then writes plain values.
        var firstRow = head + 1;
        var lastRow = head + doc.Groups.Count;
        sh.Add([new Cell("Gjithsej", TotalText), new Cell(Sum("B", firstRow, lastRow, doc.Groups.Sum(g => g.Coupons)), TotalWhole),
            new Cell(Sum("C", firstRow, lastRow, doc.Groups.Sum(g => Eur(g.TotalMinor))), TotalMoney),
            new Cell(Sum("D", firstRow, lastRow, doc.Groups.Sum(g => Eur(g.TaxMinor))), TotalMoney),
            new Cell(Sum("E", firstRow, lastRow, doc.Groups.Sum(g => Eur(g.NetMinor))), TotalMoney)], 20);
        // With no groups there is still a frozen header but no filter, since the range would cover
        // only the header.
        sh.FreezeRows = head;
        if (doc.Groups.Count > 0)
        {
            sh.Filter = $"A{head}:E{lastRow}";
        }
        return sh;
    }

    /// <summary>
    /// Builds the landscape coupon list with fourteen columns, A to N, one row per coupon. Its
    /// header rows repeat on every printed page.
    /// </summary>
    private static Sheet Coupons(ReportDocument doc)
    {
        var sh = new Sheet("Kuponët");
        // The report title is used as this tab's own title, so it also appears again in the second
        // line that Top writes.
        Top(sh, doc, doc.Title, 14);
        var head = sh.Add(Header(("Nr. kuponit", false), ("Nr. ditor", true), ("Lloji", false), ("Data", false),
            ("Ora", false), ("NUIKF", false), ("Totali (€)", true), ("TVSH (€)", true),
            ("Pa TVSH (€)", true), ("Operatori", false), ("Pagesa", false), ("Statusi te ATK", false),
            ("Kuponi referencë", false), ("Arsyeja e anulimit", false)), 30);
        for (var i = 0; i < doc.Rows.Count; i++)
        {
            var c = doc.Rows[i];
            var shade = i % 2;
            // The coupon number, date and time are written as invariant-culture text, not as
            // numbers or date serials. They are shown exactly as formatted and are not summed or
            // re-formatted by the spreadsheet. A missing reference number gives a null, empty
            // styled cell.
            sh.Add([
                new Cell(c.CouponNumber.ToString(CultureInfo.InvariantCulture), Text + shade),
                new Cell((decimal)c.DailyNumber, Whole + shade),
                new Cell(c.Type, Text + shade),
                new Cell(c.LocalAt.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), Text + shade),
                new Cell(c.LocalAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture), Text + shade),
                new Cell(c.Nuikf, Text + shade),
                new Cell(Eur(c.TotalMinor), Money + shade), new Cell(Eur(c.TaxMinor), Money + shade),
                new Cell(Eur(c.NetMinor), Money + shade), new Cell(c.Operator, Text + shade),
                new Cell(c.Payments, Text + shade), new Cell(c.Transmit, Text + shade),
                new Cell(c.ReferenceCouponNumber?.ToString(CultureInfo.InvariantCulture), Text + shade),
                new Cell(c.CancelReason, Text + shade)]);
        }
        sh.FreezeRows = head;
        if (doc.Rows.Count > 0)
        {
            // N is the fourteenth column, so the filter covers every header and all coupon rows.
            sh.Filter = $"A{head}:N{head + doc.Rows.Count}";
        }
        sh.Landscape = true;
        // With Top's three rows and the header on row 4, this is $1:$4, which Build turns into the
        // Print_Titles name.
        sh.PrintTitleRows = $"$1:${head}";
        return sh;
    }

    // --- rendering ----------------------------------------------------------

    // Minor units (cents) to euros, in decimal arithmetic.
    private static decimal Eur(long minor) => (decimal)minor / 100;

    // One SUM formula, stored with the value the spreadsheet would compute, so a reader that
    // ignores formulas still shows it.
    private sealed record Fx(string Formula, decimal Value);

    /// <summary>
    /// CellXml writes the value by its type. A decimal becomes a number, an Fx becomes a formula
    /// with a cached value, null becomes an empty cell that keeps its style, and any other value
    /// becomes an inline string from ToString. Style is an index into cellXfs.
    /// </summary>
    private sealed record Cell(object? Value, int Style);

    // With no rows to add up there is no formula, only the value: the range would otherwise
    // reach back over the header and the total cell itself.
    private static object Sum(string col, int first, int last, decimal value) =>
        last < first ? value : new Fx($"SUM({col}{first}:{col}{last})", value);

    /// <summary>
    /// Turns a Sheet into worksheet XML. Each row and cell gets its A1 reference here, from its
    /// position in Rows, rather than one stored on it.
    /// </summary>
    private static XElement Worksheet(Sheet sh, bool selected)
    {
        // sh.Rows must not be empty, because Max over an empty sequence throws. Every builder adds
        // title rows first. Math.Max covers sheets whose rows are all blank, so the dimension is
        // at least column A.
        var cols = Math.Max(1, sh.Rows.Max(r => r.Cells.Count));
        // Fixed widths when the sheet sets them, otherwise sized to the longest value.
        var widths = sh.Widths ?? AutoWidths(sh, cols);
        var rows = new List<XElement>();
        for (var r = 0; r < sh.Rows.Count; r++)
        {
            var (cells, height) = sh.Rows[r];
            // Row numbers are one-based, matching what Sheet.Add returned when the builders wrote
            // merges and formulas.
            var rowNo = r + 1;
            // Height attributes are written only for rows given a height. A blank row becomes a
            // row element with no cells. The third cell of row 5 gets the reference C5.
            rows.Add(new XElement(S + "row",
                new XAttribute("r", rowNo),
                height == null ? null : new XAttribute("ht",
                    ((double)height).ToString(CultureInfo.InvariantCulture)),
                height == null ? null : new XAttribute("customHeight", "1"),
                cells.Select((c, ci) => CellXml($"{ColumnName(ci + 1)}{rowNo}", c))));
        }

        // Gridlines are hidden, because the borders and fills in the styles draw the tables.
        var view = new XElement(S + "sheetView",
            selected ? new XAttribute("tabSelected", "1") : null,
            new XAttribute("showGridLines", "0"),
            new XAttribute("workbookViewId", "0"));
        // For FreezeRows 4, the pane splits after row 4 and the scrollable part starts at A5.
        if (sh.FreezeRows > 0)
        {
            view.Add(new XElement(S + "pane",
                new XAttribute("ySplit", sh.FreezeRows),
                new XAttribute("topLeftCell", $"A{sh.FreezeRows + 1}"),
                new XAttribute("activePane", "bottomLeft"),
                new XAttribute("state", "frozen")));
        }

        // Children are added in the order the SpreadsheetML worksheet schema requires: sheetPr,
        // dimension, sheetViews, cols, sheetData, then autoFilter, mergeCells, pageMargins and
        // pageSetup. Appending out of that order gives a file that spreadsheet programs may
        // reject.
        var root = new XElement(S + "worksheet",
            new XElement(S + "sheetPr", new XElement(S + "pageSetUpPr", new XAttribute("fitToPage", "1"))),
            new XElement(S + "dimension", new XAttribute("ref", $"A1:{ColumnName(cols)}{sh.Rows.Count}")),
            new XElement(S + "sheetViews", view),
            new XElement(S + "cols",
                widths.Select((w, i) => new XElement(S + "col",
                    new XAttribute("min", i + 1),
                    new XAttribute("max", i + 1),
                    new XAttribute("width", w.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("customWidth", "1")))),
            new XElement(S + "sheetData", rows));

        // A null Filter means no autoFilter element, which is the case for sheets with no data
        // rows.
        if (sh.Filter != null)
        {
            root.Add(new XElement(S + "autoFilter", new XAttribute("ref", sh.Filter)));
        }
        // The count attribute must equal the number of mergeCell children, so it is taken from the
        // same list.
        if (sh.Merges.Count > 0)
        {
            root.Add(new XElement(S + "mergeCells", new XAttribute("count", sh.Merges.Count),
                sh.Merges.Select(m => new XElement(S + "mergeCell", new XAttribute("ref", m)))));
        }
        // Margins are in inches.
        root.Add(new XElement(S + "pageMargins", new XAttribute("left", "0.5"), new XAttribute("right", "0.5"),
            new XAttribute("top", "0.6"), new XAttribute("bottom", "0.6"),
            new XAttribute("header", "0.3"), new XAttribute("footer", "0.3")));
        // A4 = paper size 9.
        root.Add(new XElement(S + "pageSetup", new XAttribute("paperSize", "9"),
            new XAttribute("orientation", sh.Landscape ? "landscape" : "portrait"),
            new XAttribute("fitToWidth", "1"), new XAttribute("fitToHeight", "0")));
        // fitToPage in sheetPr, together with fitToWidth 1 and fitToHeight 0, prints each sheet
        // one page wide and as many pages tall as needed.
        return root;
    }

    /// <summary>
    /// Estimates each column's width in characters from the longest value in it.
    /// </summary>
    private static double[] AutoWidths(Sheet sh, int cols)
    {
        var w = new double[cols];
        foreach (var (cells, _) in sh.Rows)
        {
            for (var i = 0; i < cells.Count; i++)
            {
                var c = cells[i];
                // Title, subtitle and section cells span several columns, so counting their text
                // would make column A far too wide.
                if (c.Style is Title or Subtitle or Block)
                {
                    continue;
                }
                // Numbers are measured as they print, with grouping and two decimals, plus 3 for
                // the currency suffix. Header text gets 4 extra. A value of 1234.5 measures
                // "1,234.50", 8 + 3 = 11.
                var len = c.Value switch
                {
                    decimal d => d.ToString("#,##0.00", CultureInfo.InvariantCulture).Length + 3,
                    Fx f => f.Value.ToString("#,##0.00", CultureInfo.InvariantCulture).Length + 3,
                    null => 0,
                    _ => c.Value.ToString()!.Length + (c.Style is Head or HeadRight ? 4 : 0),
                };
                w[i] = Math.Max(w[i], len);
            }
        }
        // Adds 2 for padding, then limits the width to 10–48. The 11 above becomes 13; a
        // 60-character note is capped at 48.
        return w.Select(x => Math.Min(48, Math.Max(10, x + 2))).ToArray();
    }

    /// <summary>
    /// Strings are always written inline with t="inlineStr", so the package needs no shared-strings
    /// part. Formula cells carry both f and the cached v.
    /// </summary>
    private static XElement CellXml(string @ref, Cell c) => c.Value switch
    {
        // decimal never carries E notation through its own ToString.
        decimal d => new XElement(S + "c", new XAttribute("r", @ref), new XAttribute("s", c.Style),
            new XElement(S + "v", d.ToString(CultureInfo.InvariantCulture))),
        Fx f => new XElement(S + "c", new XAttribute("r", @ref), new XAttribute("s", c.Style),
            new XElement(S + "f", f.Formula),
            new XElement(S + "v", f.Value.ToString(CultureInfo.InvariantCulture))),
        null => new XElement(S + "c", new XAttribute("r", @ref), new XAttribute("s", c.Style)),
        _ => new XElement(S + "c", new XAttribute("r", @ref), new XAttribute("t", "inlineStr"),
            new XAttribute("s", c.Style),
            new XElement(S + "is", new XElement(S + "t",
                new XAttribute(XNamespace.Xml + "space", "preserve"), Clean(c.Value.ToString())))),
    };

    /// <summary>
    /// Only characters an inline string may carry: the three whitespace controls and everything
    /// from 0x20 up, minus the two non-characters.
    /// </summary>
    private static string Clean(string text) => new(text.Where(ch =>
        ch is '\t' or '\n' or '\r' || (ch >= ' ' && ch is not '\uFFFE' and not '\uFFFF')).ToArray());

    /// <summary>
    /// Builds the single style sheet. The order of fonts, fills, borders and xfs is what every
    /// index in the style constants and Xf calls points to.
    /// </summary>
    private static XElement Styles()
    {
        // Numeric formats: money with grouping and euro sign, shares as percent at a tenth,
        // counts as whole numbers.
        var numFmts = new XElement(S + "numFmts", new XAttribute("count", "3"),
            new XElement(S + "numFmt", new XAttribute("numFmtId", "164"),
                new XAttribute("formatCode", "#,##0.00\\ \"€\";-#,##0.00\\ \"€\"")),
            new XElement(S + "numFmt", new XAttribute("numFmtId", "165"), new XAttribute("formatCode", "0.0%")),
            new XElement(S + "numFmt", new XAttribute("numFmtId", "166"), new XAttribute("formatCode", "#,##0")));

        // Font indices used by Xf: 0 default, 1 large bold title, 2 small muted, 3 bold white for
        // heads and blocks, 4 bold for totals and labels.
        var fonts = new XElement(S + "fonts", new XAttribute("count", "5"),
            Font(size: 11),
            Font(bold: true, size: 16, color: "FF064E3B"),
            Font(size: 10, color: "FF6B7280"),
            Font(bold: true, color: "FFFFFFFF"),
            Font(bold: true));

        // Fill 0 (none) and fill 1 (gray125) are the two the format reserves at the start. Fills
        // 2–5 are solid fills: 2 for column heads, 3 for shaded rows, 4 for totals, 5 for section
        // blocks.
        var fills = new XElement(S + "fills", new XAttribute("count", "6"),
            Fill(null), new XElement(S + "fill",
                new XElement(S + "patternFill", new XAttribute("patternType", "gray125"))),
            Fill(""), Fill(""), Fill(""), Fill(""));

        // Border 0 has no lines, 1 a thin bottom line for body rows, and 2 a medium top line that
        // sets the total rows apart.
        var borders = new XElement(S + "borders", new XAttribute("count", "3"),
            Border(null), Border(bottom: "thin"), Border(top: "medium"));

        // Cell formats, in the style order above: (numFmt, font, fill, border, align).
        var xfs = new List<XElement>
        {
            Xf(0, 0, 0, 0),
            Xf(0, 1, 0, 0), Xf(0, 2, 0, 0),  // title, subtitle (muted)
            Xf(0, 3, 5, 0, align: "left"), Xf(0, 3, 2, 0, align: "left", wrap: true), // section block, column head
            Xf(0, 3, 2, 0, align: "right", wrap: true),
            Xf(0, 0, 0, 1), Xf(0, 0, 3, 1),          // text, text shade
            Xf(164, 0, 0, 1), Xf(164, 0, 3, 1),      // money, money shade
            Xf(166, 0, 0, 1), Xf(166, 0, 3, 1),      // whole number, shade
            Xf(165, 0, 0, 1), Xf(165, 0, 3, 1),      // percent, shade
            Xf(0, 4, 4, 2), Xf(164, 4, 4, 2), Xf(166, 4, 4, 2), Xf(165, 4, 4, 2), // total row
            Xf(0, 4, 0, 0),                          // key label
        };

        // Each count attribute must match its number of children. cellXfs takes its count from the
        // list, so adding a style keeps them in step.
        return new XElement(S + "styleSheet",
            numFmts, fonts, fills, borders,
            new XElement(S + "cellStyleXfs", new XAttribute("count", "1"),
                new XElement(S + "xf", new XAttribute("numFmtId", "0"), new XAttribute("fontId", "0"),
                    new XAttribute("fillId", "0"), new XAttribute("borderId", "0"))),
            new XElement(S + "cellXfs", new XAttribute("count", xfs.Count), xfs));
    }

    /// <summary>
    /// Elements are emitted in the schema's order (b, sz, color, name), and the null parts simply
    /// drop out.
    /// </summary>
    internal static XElement Font(bool bold = false, double size = 11, string? color = null) =>
        new(S + "font",
            bold ? new XElement(S + "b") : null,
            new XElement(S + "sz", new XAttribute("val", size.ToString(CultureInfo.InvariantCulture))),
            color == null ? null : new XElement(S + "color", new XAttribute("rgb", color)),
            new XElement(S + "name", new XAttribute("val", "Calibri")));

    /// <summary>
    /// A null rgb gives the none pattern. Any other value gives a solid fill whose colour comes
    /// from fgColor.
    /// </summary>
    internal static XElement Fill(string? rgb) => rgb == null
        ? new XElement(S + "fill", new XElement(S + "patternFill", new XAttribute("patternType", "none")))
        : new XElement(S + "fill", new XElement(S + "patternFill",
            new XAttribute("patternType", "solid"),
            new XElement(S + "fgColor", new XAttribute("rgb", rgb)),
            new XElement(S + "bgColor", new XAttribute("indexed", "64"))));

    /// <summary>
    /// All five sides are always written, in the schema's order (left, right, top, bottom,
    /// diagonal). Empty sides mean no line.
    /// </summary>
    internal static XElement Border(string? top = null, string? bottom = null) => new(S + "border",
        new XElement(S + "left"), new XElement(S + "right"),
        top == null ? new XElement(S + "top")
            : new XElement(S + "top", new XAttribute("style", top),
                new XElement(S + "color", new XAttribute("rgb", "FF047857"))),
        bottom == null ? new XElement(S + "bottom")
            : new XElement(S + "bottom", new XAttribute("style", bottom),
                new XElement(S + "color", new XAttribute("rgb", "FFE5E7EB"))),
        new XElement(S + "diagonal"));

    /// <summary>
    /// The alignment element is only written when a horizontal alignment or wrapping is asked for;
    /// it then also centres the text vertically.
    /// </summary>
    internal static XElement Xf(int numFmt, int font, int fill, int border,
        string? align = null, bool wrap = false) => new(S + "xf",
        new XAttribute("numFmtId", numFmt), new XAttribute("fontId", font),
        new XAttribute("fillId", fill), new XAttribute("borderId", border),
        new XAttribute("xfId", "0"),
        new XAttribute("applyNumberFormat", "1"), new XAttribute("applyFont", "1"),
        new XAttribute("applyFill", "1"), new XAttribute("applyBorder", "1"),
        align == null && !wrap ? null : new XAttribute("applyAlignment", "1"),
        align == null && !wrap ? null : new XElement(S + "alignment",
            align == null ? null : new XAttribute("horizontal", align),
            new XAttribute("vertical", "center"),
            wrap ? new XAttribute("wrapText", "1") : null));

    /// <summary>
    /// Writes one XML part as UTF-8 without a byte-order mark. The declaration is prepended by hand
    /// because XElement.ToString does not emit one.
    /// </summary>
    private static void Write(ZipArchive zip, string path, XElement root)
    {
        // Disposing the writer and then the entry stream completes the entry before the next one
        // is created.
        using var stream = zip.CreateEntry(path, CompressionLevel.Fastest).Open();
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
            + root.ToString(SaveOptions.DisableFormatting));
    }

    /// <summary>
    /// A column reference (A, B, …, AA) for an index counted from 1.
    /// </summary>
    private static string ColumnName(int index)
    {
        // Counts in bijective base 26, so decrementing before taking the remainder makes 1 → A, 26
        // → Z and 27 → AA. For 28: 27 % 26 gives B, then 1 → 0 gives A, so the result is AB. Zero
        // or less gives an empty string.
        var name = string.Empty;
        for (; index > 0; index /= 26)
        {
            index--;
            name = (char)('A' + (index % 26)) + name;
        }
        return name;
    }

    /// <summary>
    /// A tab name a spreadsheet engine will accept: Excel's own ban list (: \ / ? * [ ])
    /// and its 31-character cap; a name left empty by this falls back to the tab's number.
    /// </summary>
    private static string SanitizeSheetName(string name, int index)
    {
        // Drops each forbidden character rather than replacing it.
        var clean = new string(name.Where(c => c is not (':' or '\\' or '/' or '?' or '*' or '[' or ']')).ToArray());
        if (string.IsNullOrWhiteSpace(clean))
        {
            // The fallback is numbered from 1, so the third tab would be Flete3.
            clean = $"Flete{index + 1}";
        }
        // The cap counts UTF-16 characters. Names short enough are returned unchanged.
        return clean.Length <= 31 ? clean : clean[..31];
    }

    /// <summary>
    /// In-memory model of one worksheet, filled by a builder and read once by Worksheet.
    /// </summary>
    private sealed class Sheet
    {
        public Sheet(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Each row's cells run from column A in order, with an optional height in points. A row's
        /// index + 1 is its sheet row number.
        /// </summary>
        public List<(List<Cell> Cells, double? Height)> Rows { get; } = new();

        /// <summary>
        /// Merged ranges in A1:D1 form, written as they are into mergeCells.
        /// </summary>
        public List<string> Merges { get; } = new();

        /// <summary>
        /// When null, AutoWidths sizes the columns. When set, its length decides how many col
        /// elements are written.
        /// </summary>
        public double[]? Widths { get; set; }

        /// <summary>
        /// Zero means no frozen pane.
        /// </summary>
        public int FreezeRows { get; set; }

        /// <summary>
        /// A null value means no autoFilter is written.
        /// </summary>
        public string? Filter { get; set; }

        public bool Landscape { get; set; }

        /// <summary>
        /// A row range such as $1:$4, or null for no repeated print rows.
        /// </summary>
        public string? PrintTitleRows { get; set; }

        /// <summary>
        /// Returns the one-based number of the row just added, which callers use for merges,
        /// formula ranges and frozen rows. The cells are copied into a list right away.
        /// </summary>
        public int Add(IEnumerable<Cell> cells, double? height = null)
        {
            Rows.Add((cells.ToList(), height));
            return Rows.Count;
        }

        /// <summary>
        /// A blank row still takes a row number, which keeps the numbers of later rows in step with
        /// what Add returns.
        /// </summary>
        public void Blank()
        {
            Rows.Add((new List<Cell>(), null));
        }
    }
}
