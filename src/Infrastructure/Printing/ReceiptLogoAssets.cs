using Microsoft.AspNetCore.Hosting;
using TelvoBex.Application.Setup;
using TelvoBex.Infrastructure.Imaging;
using SkiaSharp;

namespace TelvoBex.Infrastructure.Printing;

/// <summary>Both receipt logos, the fiscal mark and the shop's own, loaded together.</summary>
public static class ReceiptLogoAssets
{
    /// <summary>
    /// What a printed receipt shows: the TELRADOR-issued mark and the shop's own logo.
    /// Never null; either slot may be empty.
    /// </summary>
    public static Task<LoadedLogos> LoadAsync(IWebHostEnvironment env, IBusinessLogoStore businessLogos, CancellationToken ct)
        => LoadAsync(env, businessLogos, email: false, ct);

    /// <summary>
    /// What the same receipt shows in an email. A WebP fiscal logo is re-encoded as PNG and
    /// labelled image/png, so the bytes and the MIME type always agree.
    /// </summary>
    public static Task<LoadedLogos> LoadForEmailAsync(IWebHostEnvironment env, IBusinessLogoStore businessLogos, CancellationToken ct)
        => LoadAsync(env, businessLogos, email: true, ct);

    /// <summary>
    /// Both public entry points share this path; only the email one may swap WebP for PNG, so the
    /// printed receipt keeps the original file bytes.
    /// </summary>
    private static async Task<LoadedLogos> LoadAsync(IWebHostEnvironment env, IBusinessLogoStore businessLogos, bool email, CancellationToken ct)
    {
        var fiscalPath = email ? FiscalLogoFiles.FindEmail(env.WebRootPath) : FiscalLogoFiles.Find(env.WebRootPath);
        // No fiscal logo file leaves the bytes null, so LoadedLogos carries an empty fiscal slot
        // instead of failing the receipt.
        var fiscal = fiscalPath is null ? null : await File.ReadAllBytesAsync(fiscalPath, ct);
        var fiscalMime = fiscalPath is null ? "image/png" : FiscalLogoFiles.Mime(fiscalPath);
        // An empty or missing file skips re-encoding, so ToPng is never handed zero bytes.
        if (email && fiscal is { Length: > 0 } && fiscalMime == "image/webp")
        {
            // Bytes and MIME type change together; updating only one would label PNG data as WebP
            // or the reverse.
            fiscal = ToPng(fiscal);
            fiscalMime = "image/png";
        }
        var business = await businessLogos.ReadAsync(ct);
        return new LoadedLogos(fiscal, fiscalMime, business);
    }

    // Not every mail client renders WebP, so the email copy is re-encoded at send.
    private static byte[] ToPng(byte[] bytes)
    {
        // An undecodable fiscal logo throws here and fails the email load rather than sending a
        // broken image.
        using var image = Img.Decode(bytes)
            ?? throw new InvalidOperationException("The fiscal logo is not a valid image.");
        return Img.ToPng(image);
    }

    public sealed record LoadedLogos(byte[]? FiscalBytes, string FiscalMime, byte[]? BusinessBytes)
    {
        /// <summary>
        /// Null and zero-length bytes both give null, so callers test a single value for "no logo".
        /// </summary>
        public string? FiscalBase64 => FiscalBytes is { Length: > 0 } ? Convert.ToBase64String(FiscalBytes) : null;
        public string? BusinessBase64 => BusinessBytes is { Length: > 0 } ? Convert.ToBase64String(BusinessBytes) : null;
    }
}
