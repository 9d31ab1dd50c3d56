/*
 * Keeps the business logo as a single file at the path LocalDataDirectory supplies, and reads,
 * serves, replaces and removes it; every member checks that path on disk again, so nothing about
 * the file is held in memory between calls.
 */
using TelvoBex.Application.Setup;

namespace TelvoBex.Infrastructure.Security;

public sealed class FileBusinessLogoStore : IBusinessLogoStore
{
  public FileBusinessLogoStore(LocalDataDirectory paths)
  {
    this.paths = paths;
  }

  public bool Exists => File.Exists(paths.BusinessLogoPath);

  public string? PublicUrl
  {
    get
    {
      if (!Exists)
        return null;

      // The file's last write time in Unix seconds becomes the query value, so the URL changes
      // after each save and a cached older image is not reused.
      var v = new DateTimeOffset(
        File.GetLastWriteTimeUtc(paths.BusinessLogoPath)).ToUnixTimeSeconds();
      return $"/api/setup/business/logo?v={v}";
    }
  }

  public async Task<byte[]?> ReadAsync(CancellationToken ct = default)
  {
    if (!Exists)
      return null;

    return await File.ReadAllBytesAsync(paths.BusinessLogoPath, ct);
  }

  public async Task SavePngAsync(byte[] pngBytes, CancellationToken ct = default)
  {
    ArgumentNullException.ThrowIfNull(pngBytes);

    if (pngBytes.Length == 0)
      throw new ArgumentException("Ngarko një skedar PNG ose JPEG.");

    // Bytes go to a sibling .tmp file that is then moved over the logo, so a reader never opens a
    // half-written logo.
    var tmp = paths.BusinessLogoPath + ".tmp";
    await File.WriteAllBytesAsync(tmp, pngBytes, ct);
    File.Move(tmp, paths.BusinessLogoPath, overwrite: true);
  }

  public void Delete()
  {
    if (File.Exists(paths.BusinessLogoPath))
      File.Delete(paths.BusinessLogoPath);

    // Also removes a temp file left by a save that stopped before its move.
    var tmp = paths.BusinessLogoPath + ".tmp";
    if (File.Exists(tmp))
      File.Delete(tmp);
  }

  private LocalDataDirectory paths;
}
