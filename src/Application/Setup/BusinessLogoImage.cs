/*
 * Turns an uploaded logo, given as base64 text or raw bytes, into PNG bytes, or throws
 * ArgumentException with a user-facing message. The checks run cheapest first: byte count,
 * leading-byte signature, then a SkiaSharp header read for format and a 4000-pixel cap. Only after
 * those does Img decode the image, size it with MaxWidth and MaxHeight, and encode it.
 */
using SkiaSharp;
using TelvoBex.Infrastructure.Imaging;

namespace TelvoBex.Application.Setup;

/// <summary>
/// Normalizes a user-uploaded logo into a bounded PNG.
/// <para>
/// Only PNG and JPEG input is accepted; the format is checked through SkiaSharp before decoding.
/// </para>
/// </summary>
public static class BusinessLogoImage
{
    /// <summary>
    /// This limit applies to the decoded bytes, not to the base64 text, which is about a third
    /// longer.
    /// </summary>
    public const int MaxUploadBytes = 400_000;
    public const int MaxWidth = 800;
    public const int MaxHeight = 320;

    public static bool HasPngOrJpegSignature(byte[] raw) =>
        raw.Length >= 8 &&
        ((raw[0] == 0x89 && raw[1] == 0x50 && raw[2] == 0x4E && raw[3] == 0x47 &&
          raw[4] == 0x0D && raw[5] == 0x0A && raw[6] == 0x1A && raw[7] == 0x0A) ||
         (raw[0] == 0xFF && raw[1] == 0xD8 && raw[2] == 0xFF));

    public static byte[] FromBase64(string imageBase64)
    {
        var raw = Decode(imageBase64);
        return Normalize(raw);
    }

    public static byte[] Normalize(byte[] raw)
    {
        if (raw is null || raw.Length <= 0)
            throw new ArgumentException("Ngarko një skedar PNG ose JPEG.");
        if (raw.Length > MaxUploadBytes)
            throw new ArgumentException("Logoja nuk duhet të kalojë 400 KB.");
        if (!HasPngOrJpegSignature(raw))
            throw new ArgumentException("Formati duhet të jetë PNG ose JPEG.");

        // The codec reads only the header here, so format and dimensions are checked before any
        // pixel memory is allocated.
        using (var data = SKData.CreateCopy(raw))
        using (var codec = SKCodec.Create(data))
        {
            // && binds tighter than ||, so this rejects a null codec or a format that is neither
            // PNG nor JPEG.
            if (codec is null || codec.EncodedFormat != SKEncodedImageFormat.Png
                               && codec.EncodedFormat != SKEncodedImageFormat.Jpeg)
                throw new ArgumentException("Formati duhet të jetë PNG ose JPEG.");
            if (codec.Info.Width > 4000 || codec.Info.Height > 4000)
                throw new ArgumentException("Logoja është shumë e madhe.");
        }

        using var src = Img.Decode(raw) ?? throw new ArgumentException("Skedari i logos është i dëmtuar.");
        var (outW, outH) = Img.FitInside(src.Width, src.Height, MaxWidth, MaxHeight);
        using var dst = Img.Resize(src, outW, outH);

        return Img.ToPng(dst);
    }

    private static byte[] Decode(string imageBase64)
    {
        var s = (imageBase64 ?? "").Trim();
        if (s.Length == 0)
            throw new ArgumentException("Ngarko një skedar PNG ose JPEG.");

        // A data URL such as "data:image/png;base64,AAAA" is cut to "AAAA"; text with a comma but
        // no "data:" prefix is passed whole and then fails base64 parsing.
        var comma = s.IndexOf(',');
        if (s.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0)
            s = s[(comma + 1)..];

        try
        {
            return Convert.FromBase64String(s);
        }
        catch (FormatException)
        {
            // Rethrown as ArgumentException so that callers see the same exception type as for the
            // other rejected inputs.
            throw new ArgumentException("Logoja nuk u lexua. Provo PNG ose JPEG.");
        }
    }
}
