using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace TelvoBex.Features.SalesBook;

/// <summary>
/// One cell of a register book, addressed by its column letter; the row is
/// given by the position of the cell's row in the fill.
/// </summary>
public abstract record BookCell(string Column)
{
    public sealed record Text(string Column, string Value) : BookCell(Column);

    public sealed record Number(string Column, decimal Value) : BookCell(Column);

    public sealed record Formula(string Column, string Expression, decimal Value) : BookCell(Column);
}

/// <summary>
/// Fills the embedded register templates with a day's lines so the
/// accountant can review and print the exact format the register is
/// normally produced on.
/// </summary>
/// <remarks>
/// Formula cells are written together with their computed value, and the
/// workbook is flagged to recalculate on open, so the totals show even where
/// a cached value would be stale.
/// </remarks>
public static partial class AtkBookXlsx
{
    public static byte[] Template(string name)
    {
        // The resource name depends on the project's root namespace and folder, so
        // "SalesBook.{name}.xlsx" must match how the file is embedded.
        using var stream = Assembly.GetExecutingAssembly()
                                   .GetManifestResourceStream($"SalesBook.{name}.xlsx")
                           ?? throw new InvalidOperationException($"Shablloni {name} mungon.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Writes <paramref name="rows"/> – one row of cells each – from
    /// <paramref name="firstRow"/>, replacing every template row from there
    /// on. Any number of rows is accepted; a day with more lines than a
    /// page grows the sheet downwards.
    /// </summary>
    public static byte[] Fill(byte[] template, int firstRow, IReadOnlyList<IReadOnlyList<BookCell>> rows)
    {
        using var archive = new ZipArchive(new MemoryStream(template), ZipArchiveMode.Read);
        using var output = new MemoryStream();
        using (var writer = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var entry in archive.Entries)
            {
                // The stored chain refers to the formulas being replaced; Excel
                // rebuilds it, and a stale one is a reliable way to make it repair.
                if (entry.FullName.EndsWith("calcChain.xml", StringComparison.OrdinalIgnoreCase))
                    continue;

                // The fixed timestamp gives every entry the same time on every run, so identical
                // input produces identical bytes.
                var copy = writer.CreateEntry(entry.FullName, CompressionLevel.Optimal);
                copy.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

                // Anything that is not XML or relationships, such as images, is copied byte for
                // byte.
                if (!entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) &&
                    !entry.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
                {
                    using var source = entry.Open();
                    using var target = copy.Open();
                    source.CopyTo(target);
                    continue;
                }

                string xml;
                using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
                    xml = reader.ReadToEnd();

                xml = entry.FullName switch
                {
                    "xl/worksheets/sheet1.xml" => Sheet(xml, firstRow, rows),
                    "xl/workbook.xml" => RecalculateOnOpen(xml),
                    "[Content_Types].xml" => CalcChainType().Replace(xml, ""),
                    "xl/_rels/workbook.xml.rels" => CalcChainRel().Replace(xml, ""),
                    _ => xml,
                };

                // UTF-8 without a BOM, so the part keeps its XML declaration as the first bytes.
                using var sink = new StreamWriter(copy.Open(), new UTF8Encoding(false));
                sink.Write(xml);
            }
        }

        return output.ToArray();
    }

    private static string Sheet(string xml, int firstRow, IReadOnlyList<IReadOnlyList<BookCell>> rows)
    {
        // Every template row from the first filled row on is dropped; the rows
        // above it stay unchanged.
        xml = RowElement().Replace(xml, m =>
            int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) >= firstRow ? "" : m.Value);

        var block = new StringBuilder();
        var lastColumn = "A";
        // Cells go in as inline strings, so no shared-string table needs updating. Rows are
        // numbered in sequence from firstRow, so rows[0] lands on firstRow.
        for (var i = 0; i < rows.Count; i++)
        {
            var row = firstRow + i;
            block.Append(CultureInfo.InvariantCulture, $"<row r=\"{row}\">");
            // Excel expects cells in a row in ascending column order; ColumnIndex sorts "AA" after
            // "Z", which plain string order would not.
            foreach (var cell in rows[i].OrderBy(c => ColumnIndex(c.Column)))
            {
                var reference = $"{cell.Column}{row}";
                if (ColumnIndex(cell.Column) > ColumnIndex(lastColumn)) lastColumn = cell.Column;
                switch (cell)
                {
                    case BookCell.Text text:
                        block.Append(CultureInfo.InvariantCulture, $"<c r=\"{reference}\" t=\"inlineStr\"><is><t>{SecurityElement.Escape(text.Value)}</t></is></c>");
                        break;
                    case BookCell.Number number:
                        block.Append(CultureInfo.InvariantCulture, $"<c r=\"{reference}\"><v>{number.Value.ToString(CultureInfo.InvariantCulture)}</v></c>");
                        break;
                    case BookCell.Formula formula:
                        // Bare column letters in the expression are pinned to
                        // the row being written.
                        var expression = RowRef().Replace(formula.Expression, m => m.Value + row.ToString(CultureInfo.InvariantCulture));
                        block.Append(CultureInfo.InvariantCulture, $"<c r=\"{reference}\"><f>{SecurityElement.Escape(expression)}</f>" +
                                     $"<v>{formula.Value.ToString(CultureInfo.InvariantCulture)}</v></c>");
                        break;
                }
            }
            block.Append("</row>");
        }

        // A template with an empty sheet may hold a self-closing <sheetData/>, which has no
        // closing tag to insert in front of.
        xml = xml.Contains("</sheetData>", StringComparison.Ordinal)
                  ? xml.Replace("</sheetData>", block + "</sheetData>", StringComparison.Ordinal)
                  : xml.Replace("<sheetData/>", "<sheetData>" + block + "</sheetData>", StringComparison.Ordinal);

        // When rows is empty, the bound falls back to firstRow - 1, the last template row that was
        // kept. For example, firstRow 8 with 3 rows gives 10; with 0 rows it gives 7.
        var last = Math.Max(firstRow - 1, firstRow + rows.Count - 1);
        return Dimension().Replace(xml, m =>
        {
            // Preserve the template's right-hand bound when the sheet is wider
            // than the content being written.
            var bound = ColumnIndex(m.Groups[2].Value) >= ColumnIndex(lastColumn)
                            ? m.Groups[2].Value
                            : lastColumn;
            return $"<dimension ref=\"{m.Groups[1].Value}:{bound}{last}\"/>";
        });
    }

    private static string RecalculateOnOpen(string xml)
    {
        // An existing calcPr keeps its other attributes and only gains fullCalcOnLoad. With no
        // calcPr, one is appended at the end of workbook.
        if (CalcPr().IsMatch(xml))
            return CalcPr().Replace(xml, m => m.Value.Contains("fullCalcOnLoad", StringComparison.Ordinal)
                                        ? m.Value
                                        : m.Value.Replace("<calcPr", "<calcPr fullCalcOnLoad=\"1\"", StringComparison.Ordinal));
        return xml.Replace("</workbook>", "<calcPr fullCalcOnLoad=\"1\"/></workbook>", StringComparison.Ordinal);
    }

    /// <summary>
    /// Letters are read as base-26 digits where A is 1, so "A" gives 1, "Z" gives 26 and "AA" gives
    /// 27. Only uppercase A–Z letters give these values.
    /// </summary>
    public static int ColumnIndex(string column)
    {
        var index = 0;
        foreach (var c in column) index = index * 26 + (c - 'A' + 1);
        return index;
    }

    /// <summary>
    /// Captures the row number in group 1 and matches both the self-closing and the full form of a
    /// row. The lazy .*? stops at the first &lt;/row&gt;, which keeps a match inside one row.
    /// </summary>
    [GeneratedRegex(@"<row r=""(\d+)""[^>]*?(?:/>|>.*?</row>)", RegexOptions.Singleline)]
    private static partial Regex RowElement();

    /// <summary>
    /// Matches any standalone run of one or two capital letters, so any such word in an expression
    /// also gets the row number appended. For example "C*D" on row 12 becomes "C12*D12".
    /// </summary>
    [GeneratedRegex(@"\b[A-Z]{1,2}\b")]
    private static partial Regex RowRef();

    /// <summary>
    /// Group 1 is the top-left corner, kept as it is; group 2 is the right-hand column letter, and
    /// its row digits are dropped so the new last row can replace them.
    /// </summary>
    [GeneratedRegex(@"<dimension ref=""([A-Z]+\d+):([A-Z]+)\d+""\s*/>")]
    private static partial Regex Dimension();

    [GeneratedRegex(@"<calcPr\b[^>]*/>")]
    private static partial Regex CalcPr();

    [GeneratedRegex(@"<Override[^>]*calcChain[^>]*/>")]
    private static partial Regex CalcChainType();

    [GeneratedRegex(@"<Relationship[^>]*calcChain[^>]*/>")]
    private static partial Regex CalcChainRel();
}
