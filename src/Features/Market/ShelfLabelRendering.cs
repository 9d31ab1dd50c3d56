/*
 * Turns shelf labels into printable output: an A4 PDF of label cells, or ZPL/TSPL command bytes
 * for a thermal printer. ForLabelPrinter builds one command block per label into a single string,
 * converting millimetres to printer dots. Pdf pads the list with empty cells, splits it into pages
 * and lets Cell draw each label, and Svg draws barcodes for those cells. Euro formats every price
 * in both paths, and nothing here keeps state between calls.
 */
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using TelvoBex.Application.Receipts;
using TelvoBex.Features.Printing;

namespace TelvoBex.Features.Market;

/// <summary>
/// Turns a <see cref="ShelfLabel"/> into something to print. Every format carries the same content:
/// name, price (and the old price, struck through), unit price, code, date and barcode.
/// <see cref="Pdf"/> lays the labels out on A4 sheets of self-adhesive labels, and
/// <see cref="ForLabelPrinter"/> writes ZPL or TSPL for a thermal label printer.
/// </summary>
public static class ShelfLabelRendering
{
    /// <summary>A4 label sheets: key, columns, rows.</summary>
    public static readonly IReadOnlyList<LabelSheet> Sheets =
    [
        new("a4-3x8", 3, 8),
        new("a4-4x10", 4, 10),
        new("a4-2x7", 2, 7),
        new("a4-3x7", 3, 7),
    ];

    /// <summary>
    /// Exact, case-sensitive key match; an unknown key yields null.
    /// </summary>
    public static LabelSheet? Sheet(string key) => Sheets.FirstOrDefault(s => s.Key == key);

    /// <summary>
    /// Formats with two decimals in invariant culture, then swaps the point for a comma, so 3.5m
    /// becomes "3,50 €".
    /// </summary>
    public static string Euro(decimal value) =>
        value.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',') + " €";

    /// <summary>
    /// One label per item on a thermal label roll, as ZPL (sent as UTF-8) or TSPL (sent as ASCII).
    /// The name goes on top, the price at the bottom right, the barcode above the bottom line and
    /// the unit price, code and date along the bottom.
    /// </summary>
    public static byte[] ForLabelPrinter(IReadOnlyList<ShelfLabel> labels, string language,
        int widthMm, int heightMm, int dpi, int copies = 1)
    {
        // At 203 dpi this is about 7.99 dots per mm, so D(2) is 16 dots.
        double dotsPerMm = dpi / 25.4;
        int D(double mm) => (int)Math.Round(mm * dotsPerMm);

        // A barcode only fits on labels of at least 40 × 25 mm; the price is 32% of the height, 5–14 mm.
        bool hasBarcode = heightMm >= 25 && widthMm >= 40;
        // A 30 mm label gets a 9.6 mm price; a 10 mm label is raised to 5 mm and a 50 mm label is
        // capped at 14 mm. Copies are likewise held to 1–20.
        double priceHeightMm = Math.Clamp(heightMm * 0.32, 5, 14);
        int count = Math.Clamp(copies, 1, 20);

        var sb = new System.Text.StringBuilder();
        foreach (var label in labels)
        {
            var price = Euro(label.Price) + label.PerUnit;
            // Null parts are dropped and the rest joined with two spaces; with all three null the
            // line is empty.
            var meta = string.Join("  ", new[] { label.UnitPrice, label.Code == null ? null : "Kodi " + label.Code, label.Date }
                .Where(s => s != null));

            // Any language other than "zpl" produces TSPL.
            if (language == "zpl")
            {
                // ^CI28 makes the printer read field data as UTF-8, matching the UTF-8 bytes
                // returned at the end; each label is its own ^XA…^XZ format.
                sb.Append("^XA^CI28"); // UTF-8
                sb.Append(Inv($"^PW{D(widthMm)}^LL{D(heightMm)}"));
                // Name on top, up to two lines.
                sb.Append(Inv($"^FO{D(2)},{D(1.5)}^FB{D(widthMm - 4)},2,0,L^A0N,{D(3.4)},{D(3.4)}^FD{Zpl(label.Name)}^FS"));

                // Leaves 4 mm below the price for the meta line: with a 30 mm height the price
                // block starts at 16.4 mm.
                double priceY = heightMm - priceHeightMm - 4;
                if (label.WasPrice is { } before)
                {
                    // The old price sits one 3.2 mm line plus 1 mm above the price, right-aligned
                    // in the same field block.
                    double beforeY = priceY - (D(3.2) / dotsPerMm) - 1;
                    sb.Append(Inv($"^FO{D(2)},{D(beforeY)}^FB{D(widthMm - 4)},1,0,R^A0N,{D(3)},{D(3)}^FD{Zpl(Euro(before))}^FS"));
                    // A 20 mm wide box ending 2 mm from the right edge, drawn 1.4 mm into the old
                    // price, acts as the strike-through; it is at least 2 dots thick.
                    sb.Append(Inv($"^FO{D(widthMm - 22)},{D(beforeY + 1.4)}^GB{D(20)},{Math.Max(2, D(0.3))},{Math.Max(2, D(0.3))}^FS"));
                }
                sb.Append(Inv($"^FO{D(2)},{D(priceY)}^FB{D(widthMm - 4)},1,0,R^A0N,{D(priceHeightMm)},{D(priceHeightMm * 0.9)}^FD{Zpl(price)}^FS"));

                if (hasBarcode && label.Barcode is { } code)
                {
                    sb.Append(Inv($"^BY{Math.Max(1, D(0.25))}"));
                    int barHeight = D(Math.Min(10, heightMm * 0.3));
                    // The bars end 3 mm above the 4 mm bottom strip, leaving room for the
                    // human-readable digits. At 203 dpi and 30 mm: barHeight D(9)=72, so the top
                    // is 208−72−24=112 dots.
                    sb.Append(Inv($"^FO{D(2)},{D(heightMm - 4) - barHeight - D(3)}"));
                    // For EAN only the first 12 or 7 characters are sent. A shorter value makes
                    // the range throw ArgumentOutOfRangeException.
                    sb.Append(code.Symbology switch
                    {
                        BarcodeSymbology.Ean13 => Inv($"^BEN,{barHeight},Y,N^FD{code.Value[..12]}^FS"),
                        BarcodeSymbology.Ean8 => Inv($"^B8N,{barHeight},Y,N^FD{code.Value[..7]}^FS"),
                        _ => Inv($"^BCN,{barHeight},Y,N,N^FD{Zpl(code.Value)}^FS"),
                    });
                }

                sb.Append(Inv($"^FO{D(2)},{D(heightMm - 3.5)}^A0N,{D(2.4)},{D(2.4)}^FD{Zpl(meta)}^FS"));
                // ^PQ prints the same format count times.
                sb.Append(Inv($"^PQ{count}^XZ\n"));
            }
            else // tspl
            {
                // TSPL sizes are given in mm; CLS clears the image buffer so each label starts
                // blank.
                sb.Append(Inv($"SIZE {widthMm} mm,{heightMm} mm\r\nGAP 2 mm,0 mm\r\nDIRECTION 1\r\nCLS\r\n"));
                sb.Append(Inv($"BLOCK {D(2)},{D(1.5)},{D(widthMm - 4)},{D(8)},\"3\",0,1,1,0,0,\"{TicketRendering.Tspl(label.Name)}\"\r\n"));

                // The code treats font "5" as 48 dots high per scale step. A 9.6 mm price at 203
                // dpi is D=78 dots, and 78/48 rounds to scale 2. The scale is held to 1–4.
                int s = Math.Clamp((int)Math.Round(D(priceHeightMm) / 48.0), 1, 4);
                int priceTop = D(heightMm - 4) - 48 * s;
                // Right-aligns by estimating 32 dots per character per scale, but never starts
                // left of the 2 mm margin.
                int right = Math.Max(D(2), D(widthMm - 2) - price.Length * 32 * s);
                if (label.WasPrice is { } was)
                {
                    var strike = TicketRendering.Tspl(Euro(was));
                    // The old price uses 16 dots per character. It is placed 28 dots above the
                    // price, with a 2-dot bar 18 dots above the price crossing it.
                    int left = Math.Max(D(2), D(widthMm - 2) - strike.Length * 16);
                    sb.Append(Inv($"TEXT {left},{priceTop - 28},\"2\",0,1,1,\"{strike}\"\r\n"));
                    sb.Append(Inv($"BAR {left},{priceTop - 18},{strike.Length * 16},2\r\n"));
                }
                sb.Append(Inv($"TEXT {right},{priceTop},\"5\",0,{s},{s},\"{TicketRendering.Tspl(price)}\"\r\n"));

                if (hasBarcode && label.Barcode is { } code)
                {
                    int barHeight = D(Math.Min(10, heightMm * 0.3));
                    var (type, data) = code.Symbology switch
                    {
                        BarcodeSymbology.Ean13 => ("EAN13", code.Value[..12]),
                        BarcodeSymbology.Ean8 => ("EAN8", code.Value[..7]),
                        _ => ("128", code.Value.Replace('"', '\'')),
                    };
                    sb.Append(Inv($"BARCODE {D(2)},{D(heightMm - 4) - barHeight - D(3)},\"{type}\",{barHeight},1,0,2,2,\"{data}\"\r\n"));
                }

                sb.Append(Inv($"TEXT {D(2)},{D(heightMm - 3.5)},\"1\",0,1,1,\"{TicketRendering.Tspl(meta)}\"\r\n"));
                // One set of count copies per label.
                sb.Append(Inv($"PRINT 1,{count}\r\n"));
            }
        }

        // Encoding.ASCII turns any non-ASCII character that reaches it into '?'.
        return language == "zpl" ? System.Text.Encoding.UTF8.GetBytes(sb.ToString()) : System.Text.Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Keeps every number written into the commands free of the current culture's separators.
    /// </summary>
    private static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>ZPL control characters ^ and ~ become spaces.</summary>
    private static string Zpl(string s) => s.Replace('^', ' ').Replace('~', ' ');

    /// <summary>A4, one label per cell; <paramref name="skip"/> leaves the first cells of a used sheet empty.</summary>
    public static byte[] Pdf(IReadOnlyList<ShelfLabel> labels, LabelSheet sheet, int skip = 0)
    {
        CouponPdf.EnsureReady();
        // Keeps at least one cell of the first page for labels: on a 24-cell sheet, skip 30
        // becomes 23.
        skip = Math.Clamp(skip, 0, sheet.PerPage - 1);
        // Null entries stand for the skipped cells; Cell draws nothing for them.
        var list = Enumerable.Repeat<ShelfLabel?>(null, skip).Concat(labels).ToList();
        var pages = list.Chunk(sheet.PerPage).ToList();
        float h = (float)sheet.CellHeightMm;
        // Name and price sizes follow the cell height.
        float nameSize = Math.Clamp(h * 0.26f, 7, 12);
        // With a 37 mm cell, name 9.62 pt and price 20.35 pt; the clamps cover very small and very
        // large cells.
        float priceSize = Math.Clamp(h * 0.55f, 12, 30);

        return Document.Create(doc =>
        {
            foreach (var page in pages)
                doc.Page(p =>
                {
                    p.Size(PageSizes.A4);
                    p.Margin(0);
                    p.DefaultTextStyle(t => t.FontFamily("DejaVu Sans", "Arial").FontColor(Colors.Black));
                    p.Content().Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            for (int i = 0; i < sheet.Columns; i++) c.RelativeColumn();
                        });
                        foreach (var cell in page)
                            table.Cell().Height(h - 0.05f, Unit.Millimetre).Padding(2.5f, Unit.Millimetre).ScaleToFit()
                                .Element(e => Cell(e, cell, nameSize, priceSize, h));
                    });
                });
        }).GeneratePdf();
    }

    private static void Cell(IContainer e, ShelfLabel? l, float nameSize, float priceSize, float heightMm)
    {
        if (l == null) return;
        e.Column(col =>
        {
            col.Item().Text(l.Name).FontSize(nameSize).Bold().ClampLines(2);
            // ExtendVertical takes the remaining height so the price row sits at the bottom of the
            // cell.
            col.Item().ExtendVertical().AlignBottom().Row(row =>
            {
                row.RelativeItem(1.1f).AlignBottom().Column(left =>
                {
                    var barcode = l.Barcode;
                    // In the PDF a barcode needs a 28 mm cell, stricter than the 25 mm rule for
                    // thermal labels.
                    if (barcode is not null && heightMm >= 28)
                    {
                        left.Item().Height(Math.Min(10, heightMm * 0.28f), Unit.Millimetre).Svg(Svg(barcode));
                        left.Item().Text(barcode.Value).FontSize(6);
                    }
                    var meta = string.Join("  ", new[] { l.UnitPrice, l.Code == null ? null : "Kodi " + l.Code, l.Date }
                        .Where(s => s != null));
                    left.Item().Text(meta).FontSize(6).FontColor(Colors.Grey.Darken2);
                });
                row.RelativeItem().AlignBottom().AlignRight().Column(right =>
                {
                    if (l.WasPrice is { } was)
                        right.Item().AlignRight().Text(Euro(was)).FontSize(priceSize * 0.38f).Strikethrough();
                    right.Item().AlignRight().Text(t =>
                    {
                        t.Span(Euro(l.Price)).FontSize(priceSize).Bold();
                        if (l.PerUnit.Length > 0)
                            t.Span(l.PerUnit).FontSize(priceSize * 0.4f);
                    });
                });
            });
        });
    }

    /// <summary>The symbol's bars as SVG rectangles, 40 units high, with a quiet zone on each side.</summary>
    public static string Svg(PrintableBarcode code)
    {
        string modules = BarcodeSymbols.Modules(code);
        // The quiet zone is 10 modules each side for Code128 and 9 for the other symbologies.
        int quiet = code.Symbology == BarcodeSymbology.Code128 ? 10 : 9;
        int width = modules.Length + 2 * quiet;
        var sb = new System.Text.StringBuilder();
        sb.Append(Inv($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} 40\" preserveAspectRatio=\"none\">"));
        for (int i = 0; i < modules.Length; i++)
        {
            // Runs of consecutive '1' modules merge into one rectangle: "0110111" with quiet 9
            // gives x=10 width 2 and x=13 width 3.
            if (modules[i] != '1') continue;
            int start = i;
            while (i + 1 < modules.Length && modules[i + 1] == '1')
                i++;
            sb.Append(Inv($"<rect x=\"{start + quiet}\" y=\"0\" width=\"{i - start + 1}\" height=\"40\" fill=\"#000\"/>"));
        }
        sb.Append("</svg>");
        return sb.ToString();
    }
}
