using System.Globalization;
using System.Text;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using TelvoBex.Application.Receipts;
using TelvoBex.Infrastructure.Printing;

namespace TelvoBex.Features.Printing;

/// <summary>
/// Turns a <see cref="TicketDocument"/> (kitchen/bar order, test print) into what a destination
/// takes: ESC/POS bytes for a receipt printer, ZPL or TSPL for a label printer, a PDF for an OS
/// queue or e-mail, and plain text. Every format carries the same content: title, header lines,
/// "quantity × name" lines with their notes (voided lines marked), footer.
/// </summary>
public static class TicketRendering
{
    /// <summary>ESC/POS for a receipt printer of the given paper width (58 or 80 mm), repeated per copy.</summary>
    public static byte[] EscPos(TicketDocument doc, int paperWidthMm, int copies)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var cp858 = Encoding.GetEncoding(858);
        var width = paperWidthMm == 58 ? 32 : 48;
        using var ms = new MemoryStream();
        for (var copy = 0; copy < Math.Clamp(copies, 1, 5); copy++)
        {
            // ESC @ resets; the code page with ë, ç and € is selected once per copy.
            ms.Write([0x1B, 0x40]);
            EscPosEuro.SelectTable(ms, EscPosEuro.TablePc858);

            // Title: centred, double width and height (GS ! 0x11), bold.
            ms.Write([0x1B, 0x61, 0x01, 0x1D, 0x21, 0x11, 0x1B, 0x45, 0x01]);
            foreach (var part in Wrap(doc.Title, width / 2))
                ms.Write(cp858.GetBytes(part + "\n"));
            ms.Write([0x1D, 0x21, 0x00, 0x1B, 0x45, 0x00]);
            foreach (var h in doc.Header)
                foreach (var part in Wrap(h, width))
                    ms.Write(cp858.GetBytes(part + "\n"));

            ms.Write([0x1B, 0x61, 0x00]);
            ms.Write(cp858.GetBytes(new string('-', width) + "\n"));
            foreach (var line in doc.Lines)
            {
                // Lines are double height so they read from a distance in the kitchen.
                ms.Write([0x1D, 0x21, 0x01]);
                if (line.Voided) ms.Write([0x1B, 0x45, 0x01]);
                var first = true;
                foreach (var part in Wrap(LineText(line), width))
                {
                    ms.Write(cp858.GetBytes((first ? "" : "    ") + part + "\n"));
                    first = false;
                }
                ms.Write([0x1D, 0x21, 0x00, 0x1B, 0x45, 0x00]);
                if (!string.IsNullOrWhiteSpace(line.Note))
                    foreach (var part in Wrap("> " + line.Note.Trim(), width - 4))
                        ms.Write(cp858.GetBytes("    " + part + "\n"));
            }
            ms.Write(cp858.GetBytes(new string('-', width) + "\n"));
            if (!string.IsNullOrWhiteSpace(doc.Footer))
            {
                ms.Write([0x1B, 0x61, 0x01]);
                foreach (var part in Wrap(doc.Footer, width))
                    ms.Write(cp858.GetBytes(part + "\n"));
                ms.Write([0x1B, 0x61, 0x00]);
            }
            // Feed, then GS V 65 with 16 dots of feed before cutting.
            ms.Write(cp858.GetBytes("\n\n\n"));
            ms.Write([0x1D, 0x56, 0x41, 0x10]);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// One label per copy for a thermal label printer, in <paramref name="language"/> "zpl" (sent as
    /// UTF-8) or "tspl" (sent as ASCII): title on top, then header, lines and footer while they fit.
    /// </summary>
    public static byte[] Label(TicketDocument doc, string language, int widthMm, int heightMm, int dpi, int copies)
    {
        double dotsPerMm = dpi / 25.4;
        int D(double mm) => (int)Math.Round(mm * dotsPerMm);
        var count = Math.Clamp(copies, 1, 20);
        var rows = new List<(string Text, bool Big)> { (doc.Title, true) };
        rows.AddRange(doc.Header.Select(h => (h, false)));
        rows.AddRange(doc.Lines.Select(l => (LineText(l) + (string.IsNullOrWhiteSpace(l.Note) ? "" : " (" + l.Note!.Trim() + ")"), false)));
        if (!string.IsNullOrWhiteSpace(doc.Footer)) rows.Add((doc.Footer!, false));

        var sb = new StringBuilder();
        double top = 2, bigMm = 5, smallMm = 3;
        if (language == LabelLanguages.Zpl)
        {
            sb.Append(Inv($"^XA^CI28^PW{D(widthMm)}^LL{D(heightMm)}\n"));
            foreach (var (text, big) in rows)
            {
                var h = big ? bigMm : smallMm;
                if (top + h > heightMm - 1) break;
                sb.Append(Inv($"^FO{D(2)},{D(top)}^A0N,{D(h)},{D(h)}^FB{D(widthMm - 4)},1,0,L,0^FD{Zpl(text)}^FS\n"));
                top += h + 1;
            }
            sb.Append(Inv($"^PQ{count}^XZ\n"));
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        sb.Append(Inv($"SIZE {widthMm} mm,{heightMm} mm\r\nGAP 2 mm,0 mm\r\nDIRECTION 1\r\nCLS\r\n"));
        foreach (var (text, big) in rows)
        {
            var h = big ? bigMm : smallMm;
            if (top + h > heightMm - 1) break;
            sb.Append(Inv($"BLOCK {D(2)},{D(top)},{D(widthMm - 4)},{D(h + 0.5)},\"{(big ? "3" : "2")}\",0,1,1,0,0,\"{Tspl(text)}\"\r\n"));
            top += h + 1;
        }
        sb.Append(Inv($"PRINT 1,{count}\r\n"));
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>The ticket as a PDF on 80 mm continuous paper, for an OS queue or an e-mail attachment.</summary>
    public static byte[] Pdf(TicketDocument doc)
    {
        CouponPdf.EnsureReady();
        return Document.Create(document => document.Page(page =>
        {
            page.ContinuousSize(80, Unit.Millimetre);
            page.Margin(4, Unit.Millimetre);
            page.DefaultTextStyle(x => x.FontSize(9).FontColor(Colors.Black));
            page.Content().Column(col =>
            {
                col.Spacing(2);
                col.Item().AlignCenter().Text(doc.Title).FontSize(14).Bold();
                foreach (var h in doc.Header)
                    col.Item().AlignCenter().Text(h);
                col.Item().PaddingVertical(2).LineHorizontal(0.5f);
                foreach (var line in doc.Lines)
                {
                    var text = col.Item().Text(LineText(line)).FontSize(11);
                    if (line.Voided) text.Strikethrough();
                    if (!string.IsNullOrWhiteSpace(line.Note))
                        col.Item().PaddingLeft(10).Text("> " + line.Note.Trim()).Italic();
                }
                col.Item().PaddingVertical(2).LineHorizontal(0.5f);
                if (!string.IsNullOrWhiteSpace(doc.Footer))
                    col.Item().AlignCenter().Text(doc.Footer).FontSize(8);
            });
        })).GeneratePdf();
    }

    /// <summary>The ticket as plain text (e-mail body, OS text queue).</summary>
    public static string Text(TicketDocument doc)
    {
        var sb = new StringBuilder();
        sb.AppendLine(doc.Title);
        foreach (var h in doc.Header) sb.AppendLine(h);
        sb.AppendLine(new string('-', 32));
        foreach (var line in doc.Lines)
        {
            sb.AppendLine(LineText(line));
            if (!string.IsNullOrWhiteSpace(line.Note)) sb.AppendLine("    > " + line.Note.Trim());
        }
        sb.AppendLine(new string('-', 32));
        if (!string.IsNullOrWhiteSpace(doc.Footer)) sb.AppendLine(doc.Footer);
        return sb.ToString();
    }

    /// <summary>
    /// Text made safe for a quoted TSPL string: Albanian and Slavic letters folded to ASCII, € as
    /// "EUR", quotes as a single quote, dots and dashes as '-' and control characters as spaces.
    /// </summary>
    public static string Tspl(string text)
    {
        var folded = EscPosReceiptBuilder.Fold(text ?? "")
            .Replace("€", "EUR").Replace("…", "...").Replace('"', '\'')
            .Replace('“', '\'').Replace('”', '\'').Replace('‘', '\'').Replace('’', '\'')
            .Replace('·', '-').Replace('—', '-').Replace('–', '-')
            .Replace('ë', 'e').Replace('Ë', 'E').Replace('ç', 'c').Replace('Ç', 'C');
        var sb = new StringBuilder(folded.Length);
        foreach (var c in folded.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(char.IsControl(c) ? ' ' : c);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    private static string LineText(TicketLine line) =>
        (line.Voided ? "X " : "") + line.Quantity + " x " + line.Name;

    private static IEnumerable<string> Wrap(string text, int width)
    {
        var words = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var current = new StringBuilder();
        foreach (var word in words)
        {
            var w = word;
            while (w.Length > width)
            {
                if (current.Length > 0) { yield return current.ToString(); current.Clear(); }
                yield return w[..width];
                w = w[width..];
            }
            if (current.Length > 0 && current.Length + 1 + w.Length > width)
            {
                yield return current.ToString();
                current.Clear();
            }
            if (current.Length > 0) current.Append(' ');
            current.Append(w);
        }
        if (current.Length > 0) yield return current.ToString();
    }

    private static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>ZPL control characters ^ and ~ become spaces.</summary>
    private static string Zpl(string s) => s.Replace('^', ' ').Replace('~', ' ');
}
