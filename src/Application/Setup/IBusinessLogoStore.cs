namespace TelvoBex.Application.Setup;

/// <summary>
/// The business logo has ONE home: כספת הנתונים under the NEW name (scratch/ is
/// ephemeral — the moment an ATK transfer or any sweep emptied it, the printed header
/// went logo-less with nothing pointing back). The server serves the file itself, so
/// there is no local-folder URL to go stale; a logo already in scratch/ migrates on first read.
/// </summary>
public interface IBusinessLogoStore
{
    /// <summary>
    /// True when a logo file is present in its stored location.
    /// </summary>
    bool Exists { get; }

    /// <summary>public/logo.png — the address stored on the business row (the printer rasterizes it).</summary>
    string PublicUrl { get; }

    Task<byte[]?> ReadAsync(CancellationToken ct = default);

    Task SavePngAsync(byte[] pngBytes, CancellationToken ct = default);

    /// <summary>
    /// Removes the stored logo; the business row's URL is not touched here.
    /// </summary>
    void Delete();
}
