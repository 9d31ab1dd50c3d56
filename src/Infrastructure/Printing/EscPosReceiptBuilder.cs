/*
 * Produces ESC/POS byte streams for receipts by writing printer commands and code-page text into a
 * MemoryStream. The receipt helpers share a ReceiptRenderState passed by ref, which carries the
 * stream, encoding, options, column width, alignment and double-width flag. Because of this, a
 * setting changed by Align or DoubleWidth affects every later Fit and Line. In narrow mode the
 * text is aligned by padding it to the column width rather than by the printer, and long text is
 * word-wrapped. Large and italic lines try an EscPosBigText raster first and fall back to bold or
 * enlarged printer text when it returns null.
 */
using System.Text;
using TelvoBex.Application.Coupons;
using TelvoBex.Application.Receipts;

namespace TelvoBex.Infrastructure.Printing;

public static partial class EscPosReceiptBuilder
{
    private const int NarrowCellH = 20;

    /// <summary>ESC/POS self-test: code pages and the € bitmap.</summary>
    public static byte[] BuildTest(PrinterOptions options)
    {
        // Code pages 850, 858 and 1252 are only available on .NET Core once this provider is
        // registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Each line sets GS t itself.
        var pc850 = Encoding.GetEncoding(850);
        var pc858 = Encoding.GetEncoding(858);
        var win1252 = Encoding.GetEncoding(1252);
        using var ms = new MemoryStream();
        ms.Write([0x1B, 0x40, 0x1B, 0x61, 0x00]);
        EscPosEuro.SelectTable(ms, EscPosEuro.TablePc850);
        ms.Write(pc850.GetBytes("TELRADOR TEST PRINT\nPOS-80C code pages\n\n"));

        // The CP850 line writes the raw byte 0xD5 in place of an encoded €, while the other two
        // lines encode € with their own code page.
        WriteCodePageLine(ms, EscPosEuro.TablePc850, pc850, "CP850 n=2  12.90", 0xD5);

        WriteCodePageLine(ms, EscPosEuro.TablePc858, pc858, "CP858 n=19 12.90");
        WriteCodePageLine(ms, EscPosEuro.TableWpc1252, win1252, "1252  n=16 12.90");

        EscPosEuro.SelectTable(ms, EscPosEuro.TablePc850);
        ms.Write(pc850.GetBytes("draw       12.90"));
        // The bit-image € is drawn in the middle of CP850 text so it can be compared with the
        // code-page lines.
        ms.Write(EscPosEuro.Glyph);
        ms.Write(pc850.GetBytes(" ëç\n\n"));
        ms.Write(pc850.GetBytes("If CP858 looks like CP850,\n"
                                + "GS t 19 was ignored.\n\n\n"));
        if (options.Cut)
        {
            ms.Write([0x1D, 0x56, 0x41, 0x10]);
        }

        return ms.ToArray();
    }

    private static void WriteCodePageLine(Stream ms, byte table, Encoding encoding, string prefix,
        byte? euroSlot = null)
    {
        EscPosEuro.SelectTable(ms, table);
        ms.Write(encoding.GetBytes(prefix));
        if (euroSlot is { } slot)
        {
            ms.WriteByte(slot);
        }
        else
        {
            // The code page's own € byte.
            ms.Write(encoding.GetBytes("€"));
        }

        ms.Write(encoding.GetBytes(" ëç\n"));
    }

    /// <summary>
    /// Always two decimals with a dot, whatever the culture: 12.5 becomes "12.50€".
    /// </summary>
    private static string Money(decimal value) => value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "€";

    /// <summary>Folded text in the given encoding; € as the code-page sequence or the bitmap.</summary>
    private static void WriteLatin(Stream ms, Encoding encoding, string value, bool fontEuro)
    {
        // The text is split at each €; plain runs go through the encoding, and every € becomes
        // either the FontPc858 sequence, which switches to table 19 and back to table 2, or the
        // 12×24 bit image.
        var text = Fold(value ?? string.Empty);
        var index = 0;
        while (index < text.Length)
        {
            var euro = text.IndexOf('€', index);
            if (euro < 0)
            {
                ms.Write(encoding.GetBytes(text[index..]));
                return;
            }

            if (euro > index)
            {
                ms.Write(encoding.GetBytes(text[index..euro]));
            }

            ms.Write(fontEuro ? EscPosEuro.FontPc858 : EscPosEuro.Glyph);
            index = euro + 1;
        }
    }

    private static string Up(string value) => (value ?? string.Empty).ToUpper(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Folds Ć/Č/Š/Ž/Đ (and lower case) to plain ASCII letters.</summary>
    public static string Fold(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value ?? string.Empty;
        }

        var builder = new System.Text.StringBuilder(value.Length);
        foreach (var c in value)
        {
            builder.Append(c switch
            {
                'Ć' or 'Č' => 'C',
                'ć' or 'č' => 'c',
                'Š' => 'S',
                'š' => 's',
                'Ž' => 'Z',
                'ž' => 'z',
                'Đ' => 'D',
                'đ' => 'd',
                _ => c,
            });
        }

        return builder.ToString();
    }

    private static IEnumerable<string> WrapWords(string text, int width)
    {
        text = (text ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            yield break;
        }

        var line = new System.Text.StringBuilder();
        foreach (var word0 in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var word = word0;
            // A word longer than width is cut into width-sized pieces, each on its own line after
            // the current line is flushed, and the remainder then joins normally; with width 5,
            // "ab abcdefgh" gives "ab", "abcde" and "fgh".
            while (word.Length > width)
            {
                if (line.Length > 0)
                {
                    yield return line.ToString();
                    line.Clear();
                }

                yield return word[..width];
                word = word[width..];
            }

            if (line.Length > 0 && line.Length + 1 + word.Length > width)
            {
                yield return line.ToString();
                line.Clear();
            }

            if (line.Length > 0)
            {
                line.Append(' ');
            }

            line.Append(word);
        }

        if (line.Length > 0)
        {
            yield return line.ToString();
        }
    }

    private static IEnumerable<string> Wrap(string text, int width)
    {
        if (string.IsNullOrEmpty(text))
        {
            yield break;
        }

        for (var i = 0; i < text.Length; i += width)
        {
            yield return text.Substring(i, Math.Min(width, text.Length - i));
        }
    }

    /// <summary>
    /// Mutable and passed by ref through every helper, so changes to doubleWide and logicalAlign
    /// made by one call are seen by the next; a copy would keep the old values.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct ReceiptRenderState
    {
        public MemoryStream ms;
        public Encoding encoding;
        public PrinterOptions options;
        public bool doubleWide;
        public int width;
        public int logicalAlign;
        public bool narrow;
        public ReceiptStrings tx;
        public int paperDots;
        public int normalH;
    }

    private static void Write(byte[] bytes, ref ReceiptRenderState state) => state.ms.Write(bytes, 0, bytes.Length);

    private static void Text(string value, ref ReceiptRenderState state) => WriteLatin(state.ms, state.encoding, value, state.options.UsesFontEuro());

    private static string Fit(string text, ref ReceiptRenderState state)
    {
        // Double-width characters take two columns each, so only half the width is available: 48
        // columns become 24.
        var width = state.doubleWide ? state.width / 2 : state.width;
        if (text.Length >= width)
        {
            return text;
        }

        string s;
        switch (state.logicalAlign)
        {
            // Centre: width 32 and "TOTAL" leave 27 spare columns, with 13 placed before the text
            // and 14 after it.
            case 1:
                var pad = width - text.Length;
                s = (new string(' ', pad / 2) + text).PadRight(width);
                break;
            case 2:
                s = text.PadLeft(width);
                break;
            default:
                s = text.PadRight(width);
                break;
        }

        return s;
    }

    private static void Line([System.Runtime.InteropServices.Optional]
        [System.Runtime.InteropServices.DefaultParameterValue("")] string value, ref ReceiptRenderState state)
    {
        // Pair output can hold several lines separated by '\n'; each one is padded on its own and
        // gets its own LF.
        if (state.narrow)
        {
            // Pad each line to the logical alignment.
            foreach (var sub in (value ?? string.Empty).Split('\n'))
            {
                Text(Fit(sub, ref state), ref state);
                Write([0x0A], ref state);
            }

            return;
        }

        Text(value, ref state);
        Write([0x0A], ref state);
    }

    private static void Align(byte n, ref ReceiptRenderState state)
    {
        state.logicalAlign = n;
        // In narrow mode the printer stays centred while Fit pads each line to the column width,
        // so logicalAlign decides where the text sits inside that centred block.
        Write([0x1B, 0x61, state.narrow ? (byte)1 : n], ref state);
    }

    private static void BoldMode(bool on, ref ReceiptRenderState state) => Write([0x1B, 0x45, on ? (byte)1 : (byte)0], ref state);

    private static void DoubleWidth(bool on, ref ReceiptRenderState state)
    {
        state.doubleWide = on;
        // GS ! 0x11 doubles both width and height.
        Write([0x1D, 0x21, on ? (byte)0x11 : (byte)0x00], ref state);
    }

    /// <summary>
    /// GS ! 0x01 doubles height only, so the column width used by Fit stays the same; turning it
    /// off also clears double width.
    /// </summary>
    private static void CharSize(bool on, ref ReceiptRenderState state) => Write([0x1D, 0x21, on ? (byte)0x01 : (byte)0x00], ref state);

    private static void Block(string text, ref ReceiptRenderState state)
    {
        if (!state.narrow)
        {
            Line(text, ref state);
            return;
        }

        // Only narrow mode word-wraps here; otherwise the text is sent as a single line.
        foreach (var sub in WrapWords(text, state.width))
        {
            Line(sub, ref state);
        }
    }

    private static string Rule(ref ReceiptRenderState state) => new('#', state.width);

    private static string ThinRule(ref ReceiptRenderState state) => new('─', state.width);

    private static string DotRule(ref ReceiptRenderState state) => new('.', state.width);

    private static string Pair(string left, string right, ref ReceiptRenderState state)
    {
        left = left.Trim();
        right = right.Trim();

        // When both fit with at least one space between them, the gap fills the width: width 32
        // with "TOTAL" and "12.90€" gets 21 spaces.
        if (left.Length + 1 + right.Length <= state.width)
        {
            return left + new string(' ', state.width - left.Length - right.Length) + right;
        }

        // Otherwise the left text is wrapped onto its own lines, and the right text follows on a
        // last line, right-aligned or cut to the width.
        var s = new System.Text.StringBuilder();
        foreach (var sub in state.narrow ? WrapWords(left, state.width) : Wrap(left, state.width))
        {
            s.Append(sub).Append('\n');
        }

        var r = right.Length >= state.width ? right[..state.width] : new string(' ', state.width - right.Length) + right;
        s.Append(r);
        return s.ToString().TrimEnd('\n');
    }

    private static void KeyValue(string left, string right, ref ReceiptRenderState state) => Line(Pair(left, right, ref state), ref state);

    private static void PaymentRows(string paymentMethod, ref ReceiptRenderState state)
    {
        // The first payment line sits beside the label and the rest go below it with an empty
        // label; an empty list still prints the label.
        var lines = ReceiptHtml.PaymentLines(paymentMethod);
        if (lines.Count <= 1)
        {
            KeyValue(state.tx.PaymentMethod, lines.Count == 0 ? string.Empty : lines[0], ref state);
            return;
        }

        KeyValue(state.tx.PaymentMethod, lines[0], ref state);
        for (var i = 1; i < lines.Count; i++)
        {
            KeyValue(string.Empty, lines[i], ref state);
        }
    }

    private static void BigPair(string left, string right, int cellH, ref ReceiptRenderState state)
    {
        left = Fold(left);
        right = Fold(right);
        byte[]? raster = EscPosBigText.PairLine(left, right, state.paperDots, cellH);
        if (raster != null)
        {
            Write(raster, ref state);
            return;
        }

        // Fallback: bold double-height text. CharSize leaves the column width unchanged, so the
        // pair is laid out at normal width.
        BoldMode(true, ref state);
        CharSize(true, ref state);
        KeyValue(left, right, ref state);
        CharSize(false, ref state);
        BoldMode(false, ref state);
    }

    private static void BigCenter(string text, ref ReceiptRenderState state)
    {
        text = Fold(text);
        byte[]? raster = EscPosBigText.CenterLine(text, state.paperDots, EscPosBigText.MediumHeight);
        if (raster != null)
        {
            Write(raster, ref state);
            return;
        }

        BoldMode(true, ref state);
        // DoubleWidth also sets doubleWide, so in narrow mode Fit pads the line within half as
        // many columns.
        DoubleWidth(true, ref state);
        Line(text, ref state);
        DoubleWidth(false, ref state);
        BoldMode(false, ref state);
    }

    private static void BigRule(ref ReceiptRenderState state) => Write(EscPosBigText.Rule(state.paperDots), ref state);

    private static void ItalicPair(string label, string value, ref ReceiptRenderState state)
    {
        label = Fold(label);
        value = Fold(value);
        // Narrow mode draws with no top padding and keeps the value two cells in from the right
        // edge.
        byte[]? raster = EscPosBigText.PairLine(label, value, state.paperDots, state.normalH, true,
            state.narrow ? 0 : 4, state.narrow ? 2 : 0);
        if (raster != null)
        {
            Write(raster, ref state);
            return;
        }

        var pad = Math.Max(1, state.width - label.Length - value.Length);
        Line(label + new string(' ', pad) + value, ref state);
    }

    private static (int leftWidth, int midWidth, int rightWidth) LineWidths(string mid, string right, ref ReceiptRenderState state)
    {
        // Worked case in wide mode with width 48, mid "2 x 3.50" (8) and right "7.00 A" (6): right
        // = clamp(9, 7, 16) = 9 and mid = clamp(15, 11, 24) = 15; since 24 < 42, mid stays and
        // left = 48 - 15 - 9 = 24.
        int rightWidth = Math.Clamp(Math.Max(state.narrow ? 8 : 9, right.Length + 1), 7, Math.Max(7, state.width / 3));
        int midWidth = Math.Clamp(Math.Max(state.narrow ? 12 : 15, mid.Length + 1), 11, Math.Max(11, state.width / 2));
        // When price and total would leave six or fewer columns for the name, the price column
        // shrinks so the name keeps at least eight, as long as that leaves the price column at 9
        // or more.
        if (midWidth + rightWidth >= state.width - 6)
        {
            midWidth = Math.Max(9, state.width - rightWidth - 8);
        }

        int leftWidth = Math.Max(6, state.width - midWidth - rightWidth);
        return (leftWidth, midWidth, rightWidth);
    }

    private static string ItemRow(string left, string mid, string right, ref ReceiptRenderState state)
    {
        var (leftWidth, midWidth, rightWidth) = LineWidths(mid, right, ref state);
        // Names that fill their column are cut to leave one trailing space, and mid is cut to
        // midWidth - 1 for the same gap; right is only padded, never cut.
        left = left.Length < leftWidth
            ? left.PadRight(leftWidth)
            : left[..(leftWidth - 1)] + ' ';
        if (mid.Length >= midWidth)
        {
            mid = mid[..(midWidth - 1)];
        }

        return left + mid.PadRight(midWidth) + right.PadLeft(rightWidth);
    }

    private static void Items(IReadOnlyList<ReceiptLineDto> items, ref ReceiptRenderState state)
    {
        foreach (var line in items)
        {
            var priceCell = FiscalMoney.FormatQtyPrice(line.Quantity, line.UnitPrice, line.QuantityDisplay);
            var totalCell = FiscalMoney.FormatLineSum(line.LineTotal) + " " + line.Vat;

            var name = Up(line.Name);
            // In narrow mode a long name is word-wrapped to the name column: the first piece
            // shares the row with price and total, and the rest print alone.
            if (state.narrow && name.Length > LineWidths(priceCell, totalCell, ref state).leftWidth - 1)
            {
                var nameLines = WrapWords(name, LineWidths(priceCell, totalCell, ref state).leftWidth - 1).ToList();
                Line(ItemRow(nameLines[0], priceCell, totalCell, ref state), ref state);
                foreach (var extra in nameLines.Skip(1))
                {
                    Line(extra, ref state);
                }
            }
            else
            {
                Line(ItemRow(name, priceCell, totalCell, ref state), ref state);
            }

            // A discount line is printed only when the item has both a label and an amount.
            if (line.DiscountLabel != null && line.DiscountAmount is { } disc)
            {
                ItalicPair(" " + Up(line.DiscountLabel), FiscalMoney.FormatSignedUnit(disc), ref state);
            }
        }
    }
}
