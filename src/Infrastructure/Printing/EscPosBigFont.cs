using SkiaSharp;

namespace TelvoBex.Infrastructure.Printing;

/// <summary>
/// The 1-bit glyphs <see cref="EscPosBigText"/> draws: each character a 24×48 cell, packed
/// MSB-first in rows of 3 bytes (144 bytes), plus the 115×24 "e-kuponi" mark in rows of 15 bytes.
/// They are rasterised once from a bold monospaced font on the host; without a usable font the
/// sets are empty, and the callers fall back to printer text.
/// </summary>
internal static class EscPosBigFont
{
    private const int CellW = 24;
    private const int CellH = 48;
    private const int EkuponiW = 115;
    private const int EkuponiH = 24;

    /// <summary>Printable ASCII plus the euro sign and the Albanian letters the receipt strings use.</summary>
    private static readonly string Charset =
        string.Concat(Enumerable.Range(0x20, 0x7F - 0x20).Select(c => (char)c)) + "€ËëÇç";

    /// <summary>Characters whose ink decides the vertical scale: accents on top, descenders below.</summary>
    private const string FitSample = "ËÇ0123456789gjpqy€";

    private static readonly Lazy<SKTypeface?> Typeface = new(LoadTypeface);

    private static readonly Lazy<IReadOnlyDictionary<char, byte[]>> Upright = new(() => Render(italic: false));
    private static readonly Lazy<IReadOnlyDictionary<char, byte[]>> Slanted = new(() => Render(italic: true));
    private static readonly Lazy<byte[]> EkuponiBits = new(RenderEkuponi);

    public static IReadOnlyDictionary<char, byte[]> Glyphs => Upright.Value;

    public static IReadOnlyDictionary<char, byte[]> ItalicGlyphs => Slanted.Value;

    public static byte[] Ekuponi => EkuponiBits.Value;

    /// <summary>Bold monospaced first (even digit columns), then the bold sans the fiscal logo uses.</summary>
    private static SKTypeface? LoadTypeface()
    {
        var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        string[] mono =
        [
            "/usr/share/fonts/truetype/dejavu/DejaVuSansMono-Bold.ttf",
            "/usr/share/fonts/truetype/liberation/LiberationMono-Bold.ttf",
            Path.Combine(fonts, "consolab.ttf"),
            Path.Combine(fonts, "courbd.ttf"),
        ];
        foreach (var path in mono.Concat(FiscalLogoRaster.SansBoldPaths()))
        {
            if (!File.Exists(path)) continue;
            var typeface = SKTypeface.FromFile(path);
            if (typeface is not null) return typeface;
        }

        return SKFontManager.Default.MatchFamily("monospace", SKFontStyle.Bold);
    }

    private static IReadOnlyDictionary<char, byte[]> Render(bool italic)
    {
        var glyphs = new Dictionary<char, byte[]>();
        if (Typeface.Value is not { } typeface) return glyphs;

        using var font = new SKFont(typeface, 100f) { Edging = SKFontEdging.Antialias, Subpixel = true };
        font.MeasureText(FitSample, out var bounds);
        if (bounds.Height <= 0) return glyphs;

        // Two spare rows keep the ink off the cell edges; the advance is squeezed to the cell width.
        font.Size = 100f * (CellH - 2) / bounds.Height;
        var baseline = 1f - bounds.Top * font.Size / 100f;
        var advance = font.MeasureText("0");
        font.ScaleX = advance > 0 ? (CellW - 1.5f) / advance : 1f;
        if (italic)
        {
            // A synthetic oblique; the slant leans right, so the glyph starts a little left.
            font.SkewX = -0.2f;
        }
        var x = italic ? -0.1f * (CellH - baseline) + 0.5f : 0.75f;

        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        foreach (var c in Charset)
        {
            // Characters the font lacks are left out, so callers fall back to printer text.
            if (c != ' ' && !typeface.ContainsGlyph(c)) continue;
            glyphs[c] = Rasterise(CellW, CellH, canvas =>
                canvas.DrawText(c.ToString(), x, baseline, SKTextAlign.Left, font, paint));
        }

        // A font that draws nothing (no real font on the host) gives no glyphs at all.
        if (!glyphs.TryGetValue('0', out var zero) || zero.All(b => b == 0)) glyphs.Clear();
        return glyphs;
    }

    private static byte[] RenderEkuponi()
    {
        const string word = "e-kuponi";
        var rowBytes = (EkuponiW + 7) / 8;
        if (Typeface.Value is not { } typeface) return new byte[rowBytes * EkuponiH];

        using var font = new SKFont(typeface, 100f) { Edging = SKFontEdging.Antialias, Subpixel = true };
        var width = font.MeasureText(word, out var bounds);
        if (bounds.Height <= 0 || width <= 0) return new byte[rowBytes * EkuponiH];

        // Largest size that fits inside the box with a dot of margin on each side.
        var scale = Math.Min((EkuponiW - 2) / width, (EkuponiH - 2) / bounds.Height);
        font.Size = 100f * scale;
        var x = (EkuponiW - width * scale) / 2f;
        var baseline = (EkuponiH - bounds.Height * scale) / 2f - bounds.Top * scale;
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        return Rasterise(EkuponiW, EkuponiH, canvas =>
            canvas.DrawText(word, x, baseline, SKTextAlign.Left, font, paint));
    }

    /// <summary>Draws into a transparent bitmap and packs the pixels at least half covered, MSB-first.</summary>
    private static byte[] Rasterise(int width, int height, Action<SKCanvas> draw)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            draw(canvas);
            canvas.Flush();
        }

        var rowBytes = (width + 7) / 8;
        var bits = new byte[rowBytes * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (bitmap.GetPixel(x, y).Alpha >= 128)
                {
                    bits[y * rowBytes + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                }
            }
        }

        return bits;
    }
}
