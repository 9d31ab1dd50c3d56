/*
 * Turns the bytes of an uploaded article file into numbered rows of text cells, keyed by
 * normalised column name. Read picks a reader by format: JSON goes through ParseJson and ReadJson,
 * while CSV (ReadCsv, ParseCsv) and XLSX (ReadXlsx, ColumnIndex, CellText) both build a plain
 * table that TableToRows turns into rows, taking its first row as headers. Every key passes
 * through NormalizeHeader, so "Item No." and "itemno" reach the same cell. Read then rejects an
 * empty result or one above MaxRows, and all bad input comes out as ArgumentException with a
 * message meant for the user.
 */
namespace TelvoBex.Application.Catalog;

using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

/// <summary>One data row of an imported article file, with its cells keyed by normalised column name.</summary>
public sealed record ImportRow(int Number, IReadOnlyDictionary<string, string> Cells);

/// <summary>Reads an imported article file: JSON (a list, or <c>{ "articles": [...] }</c>), CSV or XLSX.
/// Columns without a usable name are ignored, blank rows skipped.</summary>
public static class ArticleFileReader
{
    /// <summary>
    /// Checked only after the whole file has been parsed, so an oversized file is still read in
    /// full before it is refused.
    /// </summary>
    public const int MaxRows = 5000;

    /// <summary>Parse an uploaded file. <paramref name="format"/> is its type — json, csv or xlsx.</summary>
    public static IReadOnlyList<ImportRow> Read(string format, byte[] content)
    {
        // The format is trimmed and lower-cased, so " XLSX " is accepted. An unknown format throws
        // before the content is touched.
        var rows = format.Trim().ToLowerInvariant() switch
        {
            "json" => ReadJson(content),
            "csv" => ReadCsv(content),
            "xlsx" => ReadXlsx(content),
            _ => throw new ArgumentException("Format must be json, csv or xlsx."),
        };

        // Also reached when a CSV or XLSX has only a header row, or only blank data rows.
        if (rows.Count == 0) throw new ArgumentException("The file has no article rows.");
        if (rows.Count > MaxRows) throw new ArgumentException($"The file has {rows.Count} rows; the limit is {MaxRows} per import.");
        return rows;
    }

    /// <summary>
    /// Column name as a key: accents and anything but letters and digits dropped, lower-cased
    /// ("Item No." → "itemno").
    /// </summary>
    public static string NormalizeHeader(string? raw)
    {
        // FormD splits "Ç" into "C" plus a combining mark, and the loop then drops marks, spaces
        // and symbols, so "Çmimi (€)" becomes "cmimi". A header made only of symbols becomes "",
        // which the callers skip.
        var decomposed = (raw ?? "").Trim().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c))
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    private static List<ImportRow> ReadJson(byte[] content)
    {
        // JsonDocument holds pooled memory, so every value is copied into a string before the
        // using ends.
        using var doc = ParseJson(content);

        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Object)
        {
            JsonElement array = default;
            // Keys are tried in this order, and the first one that names an array wins, so an
            // object with both "data" and "items" arrays uses "items". Matching is
            // case-insensitive, and if several properties match the same key, the last one that is
            // an array is kept.
            foreach (var key in new[] { "articles", "items", "products", "artikujt", "data" })
            {
                foreach (var property in root.EnumerateObject())
                    if (string.Equals(property.Name, key, StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.Array)
                        array = property.Value;

                // A default JsonElement has kind Undefined, so this breaks only once an array has
                // been found.
                if (array.ValueKind == JsonValueKind.Array) break;
            }

            if (array.ValueKind != JsonValueKind.Array)
                throw new ArgumentException("JSON must be a list of articles, or an object with an \"articles\" list.");
            root = array;
        }

        if (root.ValueKind != JsonValueKind.Array)
            throw new ArgumentException("JSON must be a list of articles.");

        var result = new List<ImportRow>();
        var number = 0;
        foreach (var element in root.EnumerateArray())
        {
            // Numbers are 1-based positions in the array. Any element that is not an object stops
            // the whole import.
            number++;
            if (element.ValueKind != JsonValueKind.Object)
                throw new ArgumentException($"Item {number} is not an object.");

            var cells = new Dictionary<string, string>();
            foreach (var property in element.EnumerateObject())
            {
                // Keys that normalise alike overwrite each other: "Item No" and "item_no" both
                // land on "itemno", and the later one wins.
                var key = NormalizeHeader(property.Name);
                if (key.Length == 0) continue;
                // Numbers keep their raw text, so 1.50 stays "1.50". Null, arrays and nested
                // objects become "".
                cells[key] = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString() ?? "",
                    JsonValueKind.Number => property.Value.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => "",
                };
            }
            result.Add(new ImportRow(number, cells));
        }
        return result;
    }

    private static List<ImportRow> ReadCsv(byte[] content)
    {
        // Decoded as UTF-8 only, and a leading BOM is removed before the delimiter is chosen.
        var text = Encoding.UTF8.GetString(content).TrimStart('\uFEFF');
        var firstLine = text.Split('\n', 2)[0];
        // The candidate seen most often in the first line wins, and ties keep the listed order.
        // "Kodi;Emri;Cmimi" has two ';' and no ',', so ';' is used, and a single-column header
        // falls back to ','. Quoted characters in the header are counted too.
        var delimiter = new[] { ',', ';', '\t' }
            .OrderByDescending(d => firstLine.Count(c => c == d))
            .First();

        return TableToRows(ParseCsv(text, delimiter));
    }

    /// <summary>Small CSV parser: quoted cells with doubled quotes and line breaks inside quotes; CR is dropped.</summary>
    private static List<List<string>> ParseCsv(string text, char delimiter)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Inside quotes everything is kept, including delimiters, CR and line breaks. A
            // doubled quote adds one quote, and a single quote ends quoting.
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                }
                else cell.Append(c);
                continue;
            }

            switch (c)
            {
                // A quote opens quoting anywhere in a cell, so a"b,c" reads as one cell "ab,c".
                case '"':
                    quoted = true;
                    break;
                case var _ when c == delimiter:
                    row.Add(cell.ToString());
                    cell.Clear();
                    break;
                // Dropping CR outside quotes makes CRLF files parse like LF ones.
                case '\r':
                    break;
                case '\n':
                    row.Add(cell.ToString());
                    cell.Clear();
                    rows.Add(row);
                    row = [];
                    break;
                default:
                    cell.Append(c);
                    break;
            }
        }

        // Flushes a last line that has no newline. After a trailing newline both cell and row are
        // empty, so no empty row is added.
        if (cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString());
            rows.Add(row);
        }
        return rows;
    }

    private static List<ImportRow> TableToRows(List<List<string>> table)
    {
        if (table.Count == 0)
            return [];

        // The first table row is always the header row. In XLSX this is the first <row> element
        // present in the sheet.
        var headers = table[0].Select(NormalizeHeader).ToList();
        if (headers.All(h => h.Length == 0))
            throw new ArgumentException("The first row must be the column names.");

        var result = new List<ImportRow>();
        for (var r = 1; r < table.Count; r++)
        {
            var cells = table[r];
            // Blank rows are skipped while r still advances, so a row's Number stays its 1-based
            // table position, with the header counted as 1.
            if (cells.All(string.IsNullOrWhiteSpace)) continue;

            var dict = new Dictionary<string, string>();
            // Cells beyond the last header are dropped, and missing trailing cells simply have no
            // key. When headers repeat, the rightmost one wins.
            for (var c = 0; c < headers.Count && c < cells.Count; c++)
                if (headers[c].Length > 0) dict[headers[c]] = cells[c].Trim();
            result.Add(new ImportRow(r + 1, dict));
        }
        return result;
    }

    private static List<ImportRow> ReadXlsx(byte[] content)
    {
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string rels = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        ZipArchive archive;
        try
        {
            // ZipArchive throws InvalidDataException on non-zip content, such as an old .xls file.
            archive = new ZipArchive(new MemoryStream(content), ZipArchiveMode.Read);
        }
        catch (InvalidDataException)
        {
            throw new ArgumentException("This is not an Excel (.xlsx) file. Old .xls files are not supported: save as .xlsx or .csv.");
        }

        using (archive)
        {
            XNamespace w = main;
            XNamespace r = rels;

            var shared = new List<string>();
            if (archive.GetEntry("xl/sharedStrings.xml") is { } sharedEntry)
            {
                using var stream = sharedEntry.Open();
                // Rich-text runs inside one shared string are joined into a single string.
                foreach (var si in XDocument.Load(stream).Descendants(w + "si"))
                    shared.Add(string.Concat(si.Descendants(w + "t").Select(t => t.Value)));
            }

            // The first sheet, as it is listed — not necessarily sheet1.xml.
            var target = "xl/worksheets/sheet1.xml";
            // Falls back to sheet1.xml unless both files exist. The first listed sheet's
            // relationship id is looked up in the rels file, whose Target is relative to "xl/"
            // unless it starts with '/', so "worksheets/sheet3.xml" becomes
            // "xl/worksheets/sheet3.xml".
            if (archive.GetEntry("xl/workbook.xml") is { } workbookEntry
                && archive.GetEntry("xl/_rels/workbook.xml.rels") is { } relsEntry)
            {
                string? rid;
                using (var stream = workbookEntry.Open())
                    rid = XDocument.Load(stream).Descendants(w + "sheet").FirstOrDefault()?.Attribute(r + "id")?.Value;

                if (rid is not null)
                {
                    using var stream = relsEntry.Open();
                    // Relationship elements are not in the spreadsheet namespace, so any element
                    // with a matching Id attribute is accepted.
                    var path = XDocument.Load(stream).Descendants()
                        .FirstOrDefault(e => e.Attribute("Id")?.Value == rid)?.Attribute("Target")?.Value;

                    if (path is not null)
                        target = path.StartsWith('/') ? path.TrimStart('/') : "xl/" + path;
                }
            }

            var sheetEntry = archive.GetEntry(target) ?? throw new ArgumentException("The Excel file has no sheet to read.");
            using var sheetStream = sheetEntry.Open();
            var sheet = XDocument.Load(sheetStream);

            var table = new List<List<string>>();
            foreach (var row in sheet.Descendants(w + "row"))
            {
                var cells = new List<string>();
                foreach (var c in row.Elements(w + "c"))
                {
                    // Excel leaves out empty cells, so padding keeps positions aligned: cells A1
                    // and C1 give ["a", "", "c"]. A cell whose index is already filled is just
                    // appended.
                    var index = ColumnIndex(c.Attribute("r")?.Value);
                    while (cells.Count < index) cells.Add("");
                    cells.Add(CellText(c, w, shared));
                }
                table.Add(cells);
            }
            return TableToRows(table);
        }
    }

    // Excel's last column is XFD.
    private const int MaxColumns = 16384;

    /// <summary>"B7" → 1 (zero-based).</summary>
    private static int ColumnIndex(string? reference)
    {
        // Letters are read in base 26 with A = 1: "B7" gives 2, then 1, and "AA" gives 27, then
        // 26. Reading stops at the first non-letter.
        var index = 0;
        foreach (var c in reference ?? "")
        {
            if (!char.IsAsciiLetter(c)) break;
            index = index * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
            // Checking inside the loop keeps a long run of letters from growing the index and the
            // padding without limit. "XFD" is 16384, so "XFE" throws.
            if (index > MaxColumns)
                throw new ArgumentException($"The Excel file has a cell beyond the last column ({reference}).");
        }
        // An empty or missing reference gives 0 and maps to column A.
        return Math.Max(0, index - 1);
    }

    private static string CellText(XElement cell, XNamespace main, List<string> shared)
    {
        // "s" is an index into the shared strings, and a bad index yields "". Other types take the
        // stored <v> text, so numbers keep Excel's invariant form and date cells arrive as their
        // serial number.
        var type = cell.Attribute("t")?.Value;
        var value = cell.Element(main + "v")?.Value ?? "";
        return type switch
        {
            "s" => int.TryParse(value, out var i) && i >= 0 && i < shared.Count ? shared[i].Trim() : "",
            "inlineStr" => string.Concat(cell.Descendants(main + "t").Select(t => t.Value)).Trim(),
            "b" => value == "1" ? "true" : "false",
            _ => value.Trim(),
        };
    }

    private static JsonDocument ParseJson(byte[] content)
    {
        try
        {
            // A UTF-8 BOM is sliced off before parsing. Comments and trailing commas are
            // tolerated.
            return JsonDocument.Parse(content.AsMemory(content.AsSpan().StartsWith(Encoding.UTF8.Preamble) ? Encoding.UTF8.Preamble.Length : 0), new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
        }
        catch (JsonException ex)
        {
            // Turned into ArgumentException so a parse error reaches the caller in the same way as
            // the other import errors.
            throw new ArgumentException($"The JSON file is not valid: {ex.Message}");
        }
    }
}
