namespace TelvoBex.Infrastructure.Printing;

/// <summary>
/// Euro sign for ESC/POS printers: a 12×24 ESC * bit image, or the € byte of a selected code page.
/// </summary>
internal static class EscPosEuro
{
    public const byte TablePc850 = 2;
    public const byte TablePc858 = 19;
    /// <summary>
    /// Table numbers are the printer's GS t / ESC t slots, not the Windows code page numbers.
    /// </summary>
    public const byte TableWpc1252 = 16; // € is 0x80 here
    private static readonly string[] EuroRows =
    {
        "            ", "            ", "            ",
        "   #####    ", "  #######   ", " ###   ###  ",
        " ###        ", "###         ", "###         ",
        "########    ", "########    ", "###         ",
        "###         ", "########    ", "########    ",
        "###         ", "###         ", " ###   ###  ",
        "  #######   ", "   #####    ", "            ",
        "            ", "            ", "            "
    };

    /// <summary>12×24 ESC * bit image, bit 1 = dot.</summary>
    public static readonly byte[] Glyph = Build();

    public static void SelectTable(Stream ms, byte table)
    {
        // Both GS t and ESC t are sent so printers honouring either command switch tables.
        Span<byte> cmd = stackalloc byte[] { 0x1D, 0x74, table, 0x1B, 0x74, table };
        ms.Write(cmd);
    }

    /// <summary>
    /// Selects table n with <c>GS t n</c> / <c>ESC t n</c>, writes that code page's € byte,
    /// then switches back with <c>GS t 2</c> / <c>ESC t 2</c>.
    /// </summary>
    public static readonly byte[] FontPc858 = FontEuro(table: TablePc858, codePage: 858);
    public static readonly byte[] Font1252 = FontEuro(table: TableWpc1252, codePage: 1252);

    private static byte[] FontEuro(byte table, int codePage)
    {
        // Code pages 850, 858 and 1252 need this provider on .NET; registering again is harmless.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        var euro = System.Text.Encoding.GetEncoding(codePage).GetBytes("€");
        // Capacity: 6 bytes to select, the € bytes, 6 bytes to restore.
        using var ms = new MemoryStream(6 + euro.Length + 6);
        SelectTable(ms, table);
        ms.Write(euro);
        SelectTable(ms, TablePc850); // restore CP850
        return ms.ToArray();
    }

    private static byte[] Build()
    {
        // The packing below indexes rows 0–23 and columns 0–11, so any other shape would go out of
        // range.
        if (EuroRows.Length != 24 || EuroRows.Any(r => r.Length != 12))
        {
            throw new InvalidOperationException("Euro glyph must be 12×24.");
        }

        const int width = 12;
        const int heightBytes = 3;
        const int dataBytes = width * heightBytes;
        // ESC * m=33 n1=12 n2=0, then 12 columns of 3 column bytes (top to bottom).
        var cmd = new byte[3 + 2 + dataBytes];
        cmd[0] = 0x1B;
        cmd[1] = 0x2A;
        // Mode 33 is 24-dot double density, so each column needs 3 bytes.
        cmd[2] = 0x21;
        cmd[3] = (byte)width;
        cmd[4] = 0;
        for (var x = 0; x < width; x++)
        {
            byte b0 = 0, b1 = 0, b2 = 0;
            for (var y = 0; y < 8; y++)
            {
                if (EuroRows[y][x] == '#')
                {
                    // Bit 7 is the top dot of each 8-dot band.
                    b0 |= (byte)(0x80 >> y);
                }

                if (EuroRows[y + 8][x] == '#')
                {
                    b1 |= (byte)(0x80 >> y);
                }

                if (EuroRows[y + 16][x] == '#')
                {
                    b2 |= (byte)(0x80 >> y);
                }
            }

            // Column data starts after the 5 header bytes.
            var o = 5 + x * 3;
            cmd[o] = b0;
            cmd[o + 1] = b1;
            cmd[o + 2] = b2;
        }

        return cmd;
    }
}
