/*
 * Turns strings into ESC/POS GS v 0 raster images by scaling 24×48 one-bit glyph bitmaps from
 * EscPosBigFont into a grid of bool pixels. PairLine and CenterLine pick a cell width that fits
 * the paper, then adjust the cell height with KeepAspect. They allocate padded rows with NewRows,
 * paint each character with DrawText and pass the grid to EscPosRaster.GsV0. Both return null when
 * a character has no glyph or the cells would be narrower than 8 dots, so the caller can print
 * plain text instead. EkuponiLine and Rule build fixed-size images on the same path.
 */
using TelvoBex.Infrastructure.Imaging;

namespace TelvoBex.Infrastructure.Printing;

/// <summary>
/// Renders bitmap glyphs as GS v 0 raster for thermal printers.
/// Heights: 48 px (full), 34 px (mid), 24 px (normal).
/// </summary>
internal static class EscPosBigText
{
    public const int FullHeight = 48;
    public const int MediumHeight = 34;
    public const int NormalHeight = 24;
    private const int PadTop = 4;
    private const int PadBottom = 8;

    /// <summary>
    /// Left and right at once.
    /// </summary>
    public static byte[]? PairLine(
        string left,
        string right,
        int paperDots,
        int cellH = FullHeight,
        bool italic = false,
        int padTop = PadTop,
        int rightInsetCells = 0)
    {
        var glyphs = italic ? EscPosBigFont.ItalicGlyphs : EscPosBigFont.Glyphs;
        var total = left.Length + right.Length + rightInsetCells;
        if (total == 0 || !HasGlyphs(left, glyphs) || !HasGlyphs(right, glyphs))
        {
            return null;
        }

        const int minCellW = 8;
        // The text plus one spare cell must fit across the paper: 576 dots and 30 cells give 576 /
        // 31 = 18, which is under the nominal 24 of a 48-dot cell, so cells narrow to 18 dots.
        var cellW = Math.Min(NominalCellW(cellH), paperDots / (total + 1));
        if (cellW < minCellW)
        {
            return null;
        }

        cellH = KeepAspect(cellH, cellW);
        // Top and bottom padding always add up to 12 rows, so padTop only shifts the text inside
        // the band.
        var rows = NewRows(cellH, paperDots, padTop, 12 - padTop);
        DrawText(rows, left, 0, cellW, cellH, glyphs, padTop);
        // The right text ends rightInsetCells cells before the right edge; because total + 1 cells
        // fit, at least one empty cell separates it from the left text.
        DrawText(rows, right, paperDots - (right.Length + rightInsetCells) * cellW, cellW, cellH, glyphs, padTop);
        return EscPosRaster.GsV0(rows, paperDots);
    }

    public static byte[]? CenterLine(string text, int paperDots, int cellH = FullHeight)
    {
        if (text.Length == 0 || !HasGlyphs(text, EscPosBigFont.Glyphs))
        {
            return null;
        }

        const int minCellW = 8;
        var cellW = Math.Min(NominalCellW(cellH), paperDots / (text.Length + 1));
        if (cellW < minCellW)
        {
            return null;
        }

        cellH = KeepAspect(cellH, cellW);
        var rows = NewRows(cellH, paperDots);
        DrawText(rows, text, (paperDots - text.Length * cellW) / 2, cellW, cellH, EscPosBigFont.Glyphs);
        return EscPosRaster.GsV0(rows, paperDots);
    }

    public static byte[] EkuponiLine(int paperDots)
    {
        const int width = 115;
        const int height = NormalHeight;
        // 115 dots need 15 bytes per bitmap row.
        var rowBytes = (width + 7) / 8;
        var rows = NewRows(height, paperDots);
        var x0 = Math.Max(0, (paperDots - width) / 2);
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var bit = EscPosBigFont.Ekuponi[y * rowBytes + (x >> 3)] & (0x80 >> (x & 7));
                if (bit != 0 && x0 + x < paperDots)
                {
                    rows[PadTop + y][x0 + x] = true;
                }
            }
        }

        return EscPosRaster.GsV0(rows, paperDots);
    }

    /// <summary>
    /// Solid line between sections.
    /// </summary>
    public static byte[] Rule(int paperDots)
    {
        var rows = new bool[12][];
        for (var i = 0; i < rows.Length; i++)
        {
            rows[i] = new bool[paperDots];
            if (i >= 4 && i < 8)
            {
                Array.Fill(rows[i], true);
            }
        }

        return EscPosRaster.GsV0(rows, paperDots);
    }

    private static bool HasGlyphs(string text, IReadOnlyDictionary<char, byte[]> glyphs)
        => text.All(glyphs.ContainsKey);

    private static int KeepAspect(int cellH, int cellW)
    {
        if (cellW >= NominalCellW(cellH))
        {
            return cellH;
        }

        // A narrowed cell gets a height of twice its width, held between min(cellH, 24) and cellH:
        // cellH 48 with cellW 18 gives 36, and with cellW 10 it gives 24.
        return Math.Min(cellH, Math.Max(cellW * 2, Math.Min(cellH, NormalHeight)));
    }

    /// <summary>
    /// The nominal width is half the height: 48 gives 24, 34 gives 17 and 24 gives 12.
    /// </summary>
    private static int NominalCellW(int cellH) => NormalHeight * cellH / FullHeight;

    private static bool[][] NewRows(int cellH, int paperDots, int padTop = PadTop, int padBottom = PadBottom)
    {
        var rows = new bool[padTop + cellH + padBottom][];
        for (var i = 0; i < rows.Length; i++)
        {
            rows[i] = new bool[paperDots];
        }

        return rows;
    }

    private static void DrawText(bool[][] rows, string text, int x0, int cellW, int cellH,
        IReadOnlyDictionary<char, byte[]> glyphs, int padTop = PadTop)
    {
        for (var c = 0; c < text.Length; c++)
        {
            var glyph = glyphs[text[c]];
            var left = x0 + c * cellW;
            for (var cy = 0; cy < cellH; cy++)
            {
                // Nearest-neighbour scaling maps each target dot back to the 24×48 source glyph,
                // which is stored as 3 bytes per row with the leftmost dot in the high bit.
                var srcY = cy * FullHeight / cellH;
                for (var cx = 0; cx < cellW; cx++)
                {
                    var srcX = cx * NormalHeight / cellW;
                    if ((glyph[srcY * 3 + (srcX >> 3)] & (0x80 >> (srcX & 7))) != 0)
                    {
                        rows[padTop + cy][left + cx] = true;
                    }
                }
            }
        }
    }
}
