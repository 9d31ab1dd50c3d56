using TelvoBex.Infrastructure.Imaging;
using SkiaSharp;

namespace TelvoBex.Infrastructure.Printing;

/// <summary>
/// Composes the fiscal logo for ESC/POS: the shield with the "RKS" and "MF"
/// wordmarks stacked in a column beside it. Black and white only, built with
/// SkiaSharp.
/// </summary>
public static class FiscalLogoRaster
{
    // Logo band size, in print-head dots.
    private const int MaxWidthDots = 160;
    /// <summary>
    /// Height of the logo band; the wordmark font is 30% of it (24 px), inside the 10..48 px clamp.
    /// </summary>
    private const int MaxHeightDots = 80;
    private const int TextGap = 8;
    private const int TextHorizontalPadding = 6;
    private const int TextVerticalPadding = 2;
    /// <summary>
    /// The PNG preview is drawn at four times the dot size, so a 160x80 dot logo gives a 640x320
    /// pixel image.
    /// </summary>
    private const int PngScale = 4;

    /// <summary>
    /// Serializes the first font lookup so concurrent receipts resolve the typeface only once.
    /// </summary>
    private static readonly Lock FontGate = new();

    // Resolved once and cached.
    private static SKTypeface? _sansBold;

    public static byte[] Compose(byte[] shieldPng, int paperWidthDots)
    {
        var canvas = BuildCanvas(shieldPng);
        // The canvas is at most 160 dots wide, so it is narrower than either paper width the
        // catalog allows.
        return EscPosRaster.GsV0(canvas, paperWidthDots);
    }

    public static byte[] ComposePng(byte[] shieldPng)
    {
        // Same layout as the receipt composition: shield left, the two
        // wordmarks stacked in the column to its right.
        var (shield, wordWidth, font) = Layout(shieldPng, MaxHeightDots);
        using var layoutFont = font;
        // The same width and height formulas appear in BuildCanvas; keep both in step so the
        // preview matches the printed band.
        int width    = Math.Min(MaxWidthDots, shield.Width + (font is null ? 0 : TextGap + wordWidth));
        int wordBox  = LineBoxHeight(font);
        // The band is at least as tall as two word boxes with their padding, and never taller than
        // 80 dots even if the shield is.
        int height   = Math.Min(MaxHeightDots, Math.Max(shield.Height, wordBox * 2 + TextVerticalPadding * 2));

        int scaledWidth  = width * PngScale;
        int scaledHeight = height * PngScale;
        using var bitmap = new SKBitmap(new SKImageInfo(scaledWidth, scaledHeight, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);

        using (var overlay = RenderShield(shieldPng, shield.Width * PngScale, shield.Height * PngScale))
        {
            // Integer division centres the shield; an odd leftover pixel goes to the bottom.
            int overlayY = Math.Max(0, (scaledHeight - overlay.Height) / 2);
            canvas.DrawBitmap(overlay, 0f, overlayY);
        }

        if (font is not null)
        {
            using var scaled = NewFont(font.Typeface, font.Size * PngScale);
            int scaledWordX = (shield.Width + TextGap + TextHorizontalPadding) * PngScale;
            // The preview adds a fixed 16 pixels per word box rather than scaling
            // TextVerticalPadding, so its spacing differs a little from the raster.
            int scaledBox  = LineHeight(scaled) + 16;
            // The gap between the two words fills the height left after both boxes, with at least
            // 16 pixels.
            int scaledRows = Math.Max(16, scaledHeight - scaledBox * 2);
            float scaledTextY = Math.Max(0f, (scaledHeight - (scaledBox * 2 + scaledRows)) / 2f) + 8;
            DrawText(canvas, scaled, "RKS", scaledWordX, scaledTextY);
            DrawText(canvas, scaled, "MF", scaledWordX, scaledTextY + scaledBox + scaledRows);
        }

        return TelvoBex.Infrastructure.Imaging.Img.ToPng(bitmap);
    }

    /// <summary>
    /// The 1-bit canvas for the receipt: the shield on the left, vertically
    /// centered, and the two wordmarks stacked in the column to its right.
    /// </summary>
    private static bool[][] BuildCanvas(byte[] shieldPng)
    {
        var (shield, wordWidth, font) = Layout(shieldPng, MaxHeightDots);
        using var layoutFont = font;
        int width    = Math.Min(MaxWidthDots, shield.Width + (font is null ? 0 : TextGap + wordWidth));
        int wordBox  = LineBoxHeight(font);
        int height   = Math.Min(MaxHeightDots, Math.Max(shield.Height, wordBox * 2 + TextVerticalPadding * 2));

        var canvas = new bool[height][];
        for (int rowIndex = 0; rowIndex < height; rowIndex++) canvas[rowIndex] = new bool[width];

        int shieldX = 0;
        int shieldY = Math.Max(0, (height - shield.Height) / 2);

        Blit(canvas, shield, shieldX, shieldY);

        if (font is not null)
        {
            int wordX         = shield.Width + TextGap;
            // The words sit at the top and bottom of the band, with the leftover height as the gap
            // between them (at least 4 dots).
            int bandBottomPad = Math.Max(4, height - wordBox * 2);
            // Usually zero; it is positive only when the 4 dot minimum gap leaves room to centre
            // the pair.
            int bandTopPad    = Math.Max(0, (height - (wordBox * 2 + bandBottomPad)) / 2);
            BlitText(canvas, font, "RKS", wordX, bandTopPad,                           wordWidth, wordBox);
            BlitText(canvas, font, "MF",  wordX, bandTopPad + wordBox + bandBottomPad, wordWidth, wordBox);
        }
        return canvas;
    }

    /// <summary>
    /// Picks the wordmark font (30% of the target height) and the width of
    /// the word column, then loads the shield and narrows it so that shield
    /// and words fit MaxWidthDots together. Without a bold sans font the
    /// logo is the shield alone.
    /// </summary>
    private static ((bool[][] Pixels, int Width, int Height) Shield, int WordWidth, SKFont? Font) Layout(byte[] shieldPng, int targetHeight)
    {
        var font = TryFont(targetHeight * 0.3f);
        int wordWidth = 0;
        if (font is not null)
        {
            // The column is sized by "RKS", the wider of the two words, so "MF" always fits in the
            // same box.
            wordWidth = MeasureWidth(font, "RKS") + TextHorizontalPadding * 2;
            if (wordWidth < 8) wordWidth = 8;
        }
        // The shield gets whatever is left of the 160 dots after the word column, and at least 1
        // dot.
        int shieldMaxWidth = Math.Max(1, MaxWidthDots - (font is null ? 0 : TextGap + wordWidth));
        // Trimming runs before narrowing, so transparent or white margins in the PNG take no
        // width.
        var shield = Trim(LoadShield(shieldPng, targetHeight));
        if (shield.Width > shieldMaxWidth) shield = ScaleToWidth(shield, shieldMaxWidth);
        return (shield, wordWidth, font);
    }

    /// <summary>
    /// The font for the two wordmarks, clamped to a readable size. Null when
    /// no bold sans font is available.
    /// </summary>
    private static SKFont? TryFont(float sizePx)
    {
        sizePx = Math.Clamp(sizePx, 10f, 48f);
        var typeface = SansBoldTypeface();
        return typeface is not null ? NewFont(typeface, sizePx) : null;
    }

    /// <summary>
    /// Whether the host has a bold sans font for the wordmarks; without one
    /// the logo falls back to the shield alone.
    /// </summary>
    public static bool CanDrawLetters => SansBoldTypeface() is not null;

    /// <summary>
    /// The first bold sans font found on the host, loaded once. When none is
    /// found the composition skips the words.
    /// </summary>
    private static SKTypeface? SansBoldTypeface()
    {
        // Double-checked lookup: the unlocked read serves the cached font, and the read inside the
        // lock keeps two threads from loading it twice.
        if (_sansBold is not null) return _sansBold;
        lock (FontGate)
        {
            if (_sansBold is not null) return _sansBold;
            foreach (var path in SansBoldPaths())
            {
                if (!File.Exists(path)) continue;
                var typeface = SKTypeface.FromFile(path);
                if (typeface is null) continue;
                _sansBold = typeface;
                return _sansBold;
            }
        }
        // A miss is not cached, so each call probes the font paths again until a font appears.
        return null;
    }

    /// <summary>
    /// Candidate bold sans font files, in order of preference.
    /// </summary>
    internal static IEnumerable<string> SansBoldPaths()
    {
        yield return "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf";
        yield return "/usr/share/fonts/truetype/liberation/LiberationSans-Bold.ttf";
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arialbd.ttf");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "seguiemj.ttf");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "segoeuib.ttf");
    }

    /// <summary>
    /// The shield scaled to fit inside the target box, as a bitmap for the
    /// PNG preview.
    /// </summary>
    private static SKBitmap RenderShield(byte[] png, int targetWidth, int targetHeight)
    {
        using var original = TelvoBex.Infrastructure.Imaging.Img.Decode(png) ?? throw new ArgumentException("The fiscal logo is not a valid image.");
        var (width, height) = TelvoBex.Infrastructure.Imaging.Img.FitInside(original.Width, original.Height, Math.Max(1, targetWidth), Math.Max(1, targetHeight));
        return TelvoBex.Infrastructure.Imaging.Img.Resize(original, width, height, true);
    }

    /// <summary>
    /// The shield as an ink mask at the target height: a pixel is ink when
    /// it is opaque enough and not near-white.
    /// </summary>
    private static (bool[][] Pixels, int Width, int Height) LoadShield(byte[] png, int targetHeight)
    {
        using var original = TelvoBex.Infrastructure.Imaging.Img.Decode(png) ?? throw new ArgumentException("The fiscal logo is not a valid image.");
        // The width that keeps the aspect ratio at the target height, e.g. a 300x400 PNG at 80
        // dots gives 60.
        int rendered    = Math.Max(1, (int)Math.Round(original.Width * (double)targetHeight / original.Height));
        var (shieldWidth, shieldHeight) = TelvoBex.Infrastructure.Imaging.Img.FitInside(original.Width, original.Height,
            rendered, targetHeight);

        using var bitmap = TelvoBex.Infrastructure.Imaging.Img.Resize(original, shieldWidth, shieldHeight, true);

        int width  = bitmap.Width;
        int height = bitmap.Height;
        var pixels = new bool[height][];
        for (int row = 0; row < height; row++)
        {
            var rowPixels = new bool[width];
            for (int column = 0; column < width; column++)
            {
                var color = bitmap.GetPixel(column, row);
                // Pixels below alpha 24 stay blank, so faint antialiased edges do not print as
                // ink.
                if (color.Alpha >= 24)
                {
                    var whiteLike = color.Red > 245 && color.Green > 245 && color.Blue > 245;
                    rowPixels[column] = !whiteLike;
                }
            }
            pixels[row] = rowPixels;
        }
        return (pixels, width, height);
    }

    /// <summary>Crops to the bounding box of the ink pixels; a blank image is returned as it is.</summary>
    private static (bool[][] Pixels, int Width, int Height) Trim(
        (bool[][] Pixels, int Width, int Height) source)
    {
        var (pixels, width, height) = source;
        int left = width, top = height, right = -1, bottom = -1;
        for (int row = 0; row < height; row++)
        {
            var rowData = pixels[row];
            for (int column = 0; column < rowData.Length; column++)
            {
                if (!rowData[column]) continue;
                if (column < left)   left   = column;
                if (column > right)  right  = column;
                if (row < top)       top    = row;
                if (row > bottom)    bottom = row;
            }
        }
        // right stays -1 only when no pixel is ink; the source is returned uncropped instead of a
        // zero-size image.
        if (right < 0) return source;
        var croppedWidth  = right - left + 1;
        var croppedHeight = bottom - top + 1;
        var cropped = new bool[croppedHeight][];
        for (int row = 0; row < croppedHeight; row++)
        {
            var line = new bool[croppedWidth];
            var fromLine   = pixels[top + row];
            for (int column = 0; column < croppedWidth; column++)
                line[column] = left + column < fromLine.Length && fromLine[left + column];
            cropped[row] = line;
        }
        return (cropped, croppedWidth, croppedHeight);
    }

    /// <summary>
    /// Nearest-neighbour downscale to the target width, keeping the aspect
    /// ratio; narrower images are returned as they are.
    /// </summary>
    private static (bool[][] Pixels, int Width, int Height) ScaleToWidth(
        (bool[][] Pixels, int Width, int Height) source, int targetWidth)
    {
        if (source.Width <= targetWidth) return source;
        var (pixels, width, height) = source;
        // The height shrinks by the same ratio, e.g. 200x80 narrowed to 100 becomes 100x40.
        var cappedHeight = Math.Max(1, (int)Math.Round(height * (double)targetWidth / width));
        var scaled = new bool[cappedHeight][];
        for (int row = 0; row < cappedHeight; row++)
        {
            var line = new bool[targetWidth];
            // Integer nearest-neighbour mapping; the Min guards the last row and column against
            // rounding past the source.
            int sourceRow = Math.Min(height - 1, row * height / cappedHeight);
            var fromLine = pixels[sourceRow];
            for (int column = 0; column < targetWidth; column++)
            {
                int sourceColumn = Math.Min(fromLine.Length - 1, column * width / targetWidth);
                line[column] = fromLine[sourceColumn];
            }
            scaled[row] = line;
        }
        return (scaled, targetWidth, cappedHeight);
    }

    private static void Blit(bool[][] canvas, (bool[][] Pixels, int Width, int Height) source, int originX, int originY)
    {
        for (int row = 0; row < source.Height; row++)
        {
            var line = source.Pixels[row];
            for (int column = 0; column < line.Length; column++)
                if (line[column]) Set(canvas, originX + column, originY + row);
        }
    }

    private static void Set(bool[][] canvas, int x, int y)
    {
        // Clips anything that falls outside the canvas, so a shield or word larger than its band
        // is cut instead of throwing.
        if (y < 0 || y >= canvas.Length) return;
        var row = canvas[y];
        if (x < 0 || x >= row.Length) return;
        row[x] = true;
    }

    /// <summary>
    /// Renders a word into a box of its own and copies the pixels with
    /// alpha >= 96 onto the canvas as ink.
    /// </summary>
    private static void BlitText(bool[][] canvas, SKFont font, string word, int originX, int originY, int boxW, int boxH)
    {
        boxW = Math.Max(1, boxW);
        boxH = Math.Max(1, boxH);
        using var box = new SKBitmap(new SKImageInfo(boxW, boxH, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var draw = new SKCanvas(box))
        {
            draw.Clear(SKColors.Transparent);
            // The word is drawn inset by the padding inside its own box, and the box is then
            // copied at the column origin.
            DrawText(draw, font, word, TextHorizontalPadding, TextVerticalPadding);
        }
        for (int row = 0; row < box.Height; row++)
            for (int column = 0; column < box.Width; column++)
                if (box.GetPixel(column, row).Alpha >= 96) Set(canvas, originX + column, originY + row);
    }

    private static void DrawText(SKCanvas canvas, SKFont font, string word, float x, float y)
    {
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        font.MeasureText(word, out var bounds);
        // The bounds top is negative, so subtracting it places the top of the glyphs at y rather
        // than the baseline.
        canvas.DrawText(word, x, y - bounds.Top, SKTextAlign.Left, font, paint);
    }

    private static SKFont NewFont(SKTypeface typeface, float size) => new(typeface, size)
    {
        Edging = SKFontEdging.Antialias,
        Hinting = SKFontHinting.None,
        Subpixel = true,
    };

    private static int LineHeight(SKFont? font)
    {
        if (font is null) return 0;
        font.MeasureText("RKS", out var bounds);
        return Math.Max(1, (int)Math.Ceiling(bounds.Height));
    }

    private static int LineBoxHeight(SKFont? font) =>
        font is null ? 0 : LineHeight(font) + TextVerticalPadding * 2;

    private static int MeasureWidth(SKFont font, string word)
    {
        font.MeasureText(word, out var bounds);
        // The 0.6 shaved off before rounding up keeps a width only fractionally over a whole dot
        // from gaining an extra dot.
        return Math.Max(1, (int)Math.Ceiling(bounds.Width - 0.6f));
    }
}
