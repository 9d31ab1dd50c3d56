using SkiaSharp;

namespace TelvoBex.Infrastructure.Imaging;

/// <summary>
/// Shared SkiaSharp helpers: decoding with the EXIF orientation applied, aspect-ratio fitting,
/// resizing and PNG encoding.
/// </summary>
public static class Img
{
    /// <summary>
    /// Decodes PNG, JPEG, WebP, GIF or BMP bytes into an RGBA bitmap turned upright per its EXIF
    /// orientation. Returns null when the bytes are not a decodable image.
    /// </summary>
    public static SKBitmap? Decode(byte[] data)
    {
        if (data is null || data.Length == 0) return null;
        using var skData = SKData.CreateCopy(data);
        using var codec = SKCodec.Create(skData);
        if (codec is null || codec.Info.Width <= 0 || codec.Info.Height <= 0) return null;

        // Opaque formats stay opaque; anything with alpha is decoded premultiplied so drawing
        // and resampling blend correctly.
        var alpha = codec.Info.AlphaType == SKAlphaType.Opaque ? SKAlphaType.Opaque : SKAlphaType.Premul;
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, alpha);
        var decoded = new SKBitmap(info);
        var result = codec.GetPixels(info, decoded.GetPixels());
        // A truncated file still yields the rows that were read; anything else is a failure.
        if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
        {
            decoded.Dispose();
            return null;
        }

        if (codec.EncodedOrigin == SKEncodedOrigin.TopLeft) return decoded;
        using (decoded)
        {
            return Orient(decoded, codec.EncodedOrigin);
        }
    }

    /// <summary>
    /// The largest size with the source aspect ratio that fits inside the box, scaling up or down;
    /// each side is at least 1.
    /// </summary>
    public static (int Width, int Height) FitInside(int width, int height, int maxWidth, int maxHeight)
    {
        if (width <= 0 || height <= 0) return (Math.Max(1, maxWidth), Math.Max(1, maxHeight));
        var scale = Math.Min((double)maxWidth / width, (double)maxHeight / height);
        var w = Math.Clamp((int)Math.Round(width * scale), 1, Math.Max(1, maxWidth));
        var h = Math.Clamp((int)Math.Round(height * scale), 1, Math.Max(1, maxHeight));
        return (w, h);
    }

    /// <summary>
    /// A new bitmap of the given size with the source's colour type. High quality halves large
    /// reductions step by step and finishes with a Mitchell cubic filter; otherwise one bilinear pass.
    /// </summary>
    public static SKBitmap Resize(SKBitmap source, int width, int height, bool highQuality = true)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        if (!highQuality) return ScaleTo(source, width, height, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));

        // Halving with a linear filter averages every source pixel, so big reductions don't alias.
        var current = source;
        try
        {
            while (current.Width >= width * 2 && current.Height >= height * 2)
            {
                var half = ScaleTo(current, current.Width / 2, current.Height / 2,
                    new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));
                if (!ReferenceEquals(current, source)) current.Dispose();
                current = half;
            }

            return ScaleTo(current, width, height, new SKSamplingOptions(SKCubicResampler.Mitchell));
        }
        finally
        {
            if (!ReferenceEquals(current, source)) current.Dispose();
        }
    }

    /// <summary>Encodes the bitmap as PNG.</summary>
    public static byte[] ToPng(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidOperationException("PNG encoding failed.");
        return encoded.ToArray();
    }

    private static SKBitmap ScaleTo(SKBitmap source, int width, int height, SKSamplingOptions sampling)
    {
        var target = new SKBitmap(source.Info.WithSize(width, height));
        if (!source.ScalePixels(target, sampling))
        {
            target.Dispose();
            throw new InvalidOperationException("The image could not be resized.");
        }
        return target;
    }

    /// <summary>Redraws the pixels so the stored EXIF orientation becomes top-left.</summary>
    private static SKBitmap Orient(SKBitmap source, SKEncodedOrigin origin)
    {
        float w = source.Width, h = source.Height;
        // Maps a stored pixel (x, y) to its upright position; the last four swap width and height.
        var (matrix, swap) = origin switch
        {
            SKEncodedOrigin.TopRight => (new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1), false),
            SKEncodedOrigin.BottomRight => (new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1), false),
            SKEncodedOrigin.BottomLeft => (new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1), false),
            SKEncodedOrigin.LeftTop => (new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1), true),
            SKEncodedOrigin.RightTop => (new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1), true),
            SKEncodedOrigin.RightBottom => (new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1), true),
            SKEncodedOrigin.LeftBottom => (new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1), true),
            _ => (SKMatrix.Identity, false),
        };

        var info = swap ? source.Info.WithSize(source.Height, source.Width) : source.Info;
        var upright = new SKBitmap(info);
        using var canvas = new SKCanvas(upright);
        canvas.Clear(SKColors.Transparent);
        canvas.SetMatrix(matrix);
        canvas.DrawBitmap(source, 0, 0);
        canvas.Flush();
        return upright;
    }
}
