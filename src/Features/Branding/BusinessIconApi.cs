/*
 * Turns an uploaded PNG or JPEG into a 256-pixel square PNG icon and keeps it as a single file in
 * the local data directory. Make checks byte size, file signature and header dimensions, then
 * decodes to RGBA. It crops away a border matching the top-left pixel, centres the crop on a
 * padded square canvas and resizes it. FromBase64 produces the bytes Make expects, and the store
 * saves Make's output.
 */
using TelvoBex.Application.Setup;
using TelvoBex.Infrastructure.Imaging;
using TelvoBex.Infrastructure.Security;
using SkiaSharp;

namespace TelvoBex.Features.Branding;

public static class BusinessIconImage
{
    public const int MaxUploadBytes = 2_000_000;
    public const int Size = 256;

    public static byte[] Make(byte[]? raw)
    {
        if (raw is not { Length: > 0 }) throw new ArgumentException("Ngarko një skedar PNG ose JPEG.");
        if (raw.Length > MaxUploadBytes) throw new ArgumentException("Ikona nuk duhet të kalojë 2 MB.");
        if (!BusinessLogoImage.HasPngOrJpegSignature(raw)) throw new ArgumentException("Formati duhet të jetë PNG ose JPEG.");
        using var data = SKData.CreateCopy(raw);
        // SKCodec reads only the header here, so bytes no codec recognises, or images wider or
        // taller than 6000 pixels, are refused before the full decode below.
        using (var codec = SKCodec.Create(data))
            if (codec is null || codec.Info.Width > 6000 || codec.Info.Height > 6000)
                throw new ArgumentException("Ikona është shumë e madhe.");
        using var decoded = Img.Decode(raw) ?? throw new ArgumentException("Skedari i ikonës është i dëmtuar.");
        using var source = decoded.Copy(SKColorType.Rgba8888) ?? throw new ArgumentException("Skedari i ikonës është i dëmtuar.");
        // The top-left pixel stands for the background, so content that reaches that corner sets
        // the colour ContentBounds trims away.
        var background = source.GetPixel(0, 0);
        var content = ContentBounds(source, background);
        var transparent = background.Alpha < 16;
        // The longer content side fills 84% of the canvas: a 210x168 crop gives ceil(210 / 0.84) =
        // 250, and the crop is drawn at offsets 20 and 41.
        var canvasSize = (int)Math.Ceiling(Math.Max(content.Width, content.Height) / 0.84);
        using var canvasBitmap = new SKBitmap(new SKImageInfo(canvasSize, canvasSize, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(canvasBitmap))
        {
            canvas.Clear(transparent ? SKColors.Transparent : background);
            var target = SKRect.Create((canvasSize - content.Width) / 2f, (canvasSize - content.Height) / 2f, content.Width, content.Height);
            using var paint = new SKPaint { IsAntialias = true };
            canvas.DrawBitmap(source, content, target, paint);
        }
        using var resized = Img.Resize(canvasBitmap, Size, Size, true);
        return Img.ToPng(resized);
    }

    /// <summary>
    /// Scans every pixel and returns the smallest rectangle holding all content pixels, with right
    /// and bottom exclusive: a lone content pixel at (3, 5) gives (3, 5, 4, 6), and an image
    /// without content returns its full area.
    /// </summary>
    public static SKRectI ContentBounds(SKBitmap image, SKColor background)
    {
        var left = image.Width;
        var top = image.Height;
        var right = -1;
        var bottom = -1;
        for (var y = 0; y < image.Height; y++)
        for (var x = 0; x < image.Width; x++)
        {
            if (!IsContent(image.GetPixel(x, y), background)) continue;
            if (x < left) left = x;
            if (x > right) right = x;
            if (y < top) top = y;
            if (y > bottom) bottom = y;
        }
        return right >= 0 ? new SKRectI(left, top, right + 1, bottom + 1) : new SKRectI(0, 0, image.Width, image.Height);
    }

    private static bool IsContent(SKColor c, SKColor background)
    {
        if (background.Alpha < 16) return c.Alpha >= 16;
        if (c.Alpha < 16) return false;
        // An opaque pixel counts only when some channel differs by more than 24, so (240, 240,
        // 240) on a white background is still background.
        return Math.Abs(c.Red - background.Red) > 24 || Math.Abs(c.Green - background.Green) > 24 || Math.Abs(c.Blue - background.Blue) > 24;
    }

    public static byte[] FromBase64(string? value)
    {
        var cleaned = (value ?? "").Trim();
        var comma = cleaned.IndexOf(',');
        // A data URL such as data:image/png;base64,AAAA keeps only the text after its first comma;
        // any other input is decoded as it stands.
        if (cleaned.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0)
            cleaned = cleaned[(comma + 1)..];
        if (cleaned.Length == 0) throw new ArgumentException("Ngarko një skedar PNG ose JPEG.");
        try { return Convert.FromBase64String(cleaned); }
        catch (FormatException) { throw new ArgumentException("Ikona nuk u lexua. Provo PNG ose JPEG."); }
    }
}

public sealed class BusinessIconStore(LocalDataDirectory paths)
{
    private string FilePath => Path.Combine(paths.DataDirectory, "business-icon.png");
    public bool Exists => File.Exists(FilePath);
    /// <summary>
    /// The v query is the file's last write time in Unix seconds, so the URL changes after a Save
    /// made in a later second.
    /// </summary>
    public string? PublicUrl => Exists ? $"/api/setup/business/icon?v={new DateTimeOffset(File.GetLastWriteTimeUtc(FilePath)).ToUnixTimeSeconds()}" : null;
    public byte[]? Read() => Exists ? File.ReadAllBytes(FilePath) : null;
    public void Save(byte[] png)
    {
        var temp = FilePath + ".tmp";
        File.WriteAllBytes(temp, png);
        // Writing a temporary file and moving it over the target replaces the icon in one step
        // instead of rewriting it in place.
        File.Move(temp, FilePath, overwrite: true);
        DataDirectoryPermissions.TryLockFile(FilePath, null);
    }
    public void Delete() { if (Exists) File.Delete(FilePath); }
}

public sealed record UpsertBusinessIconRequest(string? ImageBase64);
public sealed record BusinessIconDto(string? IconUrl);
