/*
 * Converts one-bit images into ESC/POS GS v 0 raster commands. FromModules expands a grid of
 * modules into square blocks of dots, and FromPng thresholds a decoded, resized image. Both build
 * bool rows (true = black dot) and hand them to GsV0, which packs them eight dots per byte on a
 * canvas at least as wide as the paper and puts the command header in front.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using TelvoBex.Infrastructure.Imaging;
using SkiaSharp;

namespace TelvoBex.Infrastructure.Printing;

public static class EscPosRaster
{
    /// <summary>
    /// <paramref name="modules"/> holds one row per module row, true = dark.
    /// <paramref name="scale"/> is the number of dots per module.
    /// </summary>
    public static byte[] FromModules(IReadOnlyList<BitArray> modules, int scale, int paperWidthDots)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(scale, 1);
        var size = modules.Count;
        // The output is square: each of the size module rows is repeated scale times, and each row
        // is size × scale dots wide.
        var rows = new bool[size * scale][];
        for (var y = 0; y < size; y++)
        {
            var source = modules[y];
            for (var s = 0; s < scale; s++)
            {
                var line = new bool[size * scale];
                for (var x = 0; x < size; x++)
                {
                    // Rows shorter than the module count leave their missing modules light.
                    var dark = x < source.Length && source[x];
                    for (var k = 0; k < scale; k++)
                    {
                        line[x * scale + k] = dark;
                    }
                }

                rows[y * scale + s] = line;
            }
        }

        return GsV0(rows, paperWidthDots);
    }

    public static byte[] FromPng(byte[] png, int maxWidthDots, int maxHeightDots, int paperWidthDots)
    {
        using var normalized = Img.Decode(png) ?? throw new ArgumentException("The logo is not a valid image.");
        var (w, h) = Img.FitInside(normalized.Width, normalized.Height, maxWidthDots, maxHeightDots);
        using var resized = Img.Resize(normalized, w, h, false);
        var rows = new bool[resized.Height][];
        for (var y = 0; y < resized.Height; y++)
        {
            var row = new bool[resized.Width];
            for (var x = 0; x < resized.Width; x++)
            {
                var px = resized.GetPixel(x, y);
                // Mostly transparent pixels stay white whatever their colour.
                if (px.Alpha < 32)
                {
                    continue;
                }

                // Luminance uses 0.299/0.587/0.114 weights; anything darker than 200 of 255 prints
                // as a dot.
                var lum = (px.Red * 299 + px.Green * 587 + px.Blue * 114) / 1000;
                row[x] = lum < 200;
            }

            rows[y] = row;
        }

        return GsV0(rows, paperWidthDots);
    }

    /// <summary>
    /// Full-width raster. GS v 0: x = bytes (8 px), y = rows.
    /// </summary>
    public static byte[] GsV0(bool[][] pixels, int paperWidthDots)
    {
        if (pixels.Length == 0)
        {
            return Array.Empty<byte>();
        }

        // Rows may differ in length; the longest row sets the image width.
        var width = pixels.Max(r => r.Length);
        var height = pixels.Length;
        // Wider than paper: widen the canvas instead of clipping.
        var canvas = Math.Max(8, paperWidthDots / 8 * 8);
        // The canvas is the paper width rounded down to whole bytes: 576 dots give 72 bytes per
        // row and 570 become 568, while content 600 dots wide widens the canvas to 600.
        if (width > canvas)
        {
            canvas = (width + 7) / 8 * 8;
        }

        // Narrower content is centred on the canvas; rows that fill it land at offset 0.
        var offset = Math.Max(0, (canvas - width) / 2);
        var bytesPerRow = canvas / 8;
        var data = new byte[bytesPerRow * height];
        for (var y = 0; y < height; y++)
        {
            var row = pixels[y];
            for (var x = 0; x < row.Length; x++)
            {
                if (!row[x])
                {
                    continue;
                }

                var cx = offset + x;
                if (cx < 0 || cx >= canvas)
                {
                    continue;
                }

                var i = y * bytesPerRow + cx / 8;
                data[i] |= (byte)(0x80 >> (cx % 8));
            }
        }

        // GS v 0 with mode 0, followed by bytes per row and row count, each as a little-endian
        // 16-bit value.
        byte[] header = [0x1D, 0x76, 0x30, 0x00,
            (byte)(bytesPerRow & 0xFF), (byte)((bytesPerRow >> 8) & 0xFF),
            (byte)(height & 0xFF), (byte)((height >> 8) & 0xFF)];
        var raster = new byte[header.Length + data.Length];
        Buffer.BlockCopy(header, 0, raster, 0, header.Length);
        Buffer.BlockCopy(data, 0, raster, header.Length, data.Length);
        return raster;
    }
}
