using System.IO;
using System.Linq;
using System.Threading;

namespace TelvoBex.Infrastructure.Security;

/// <summary>
/// Distinguishes "this file truly does not exist" from "this account is barred
/// from it" — and that distinction decides whether we may conclude the data is lost.
/// </summary>
public static class DataFileAccess
{
  /// <summary>
  /// Reports what actually happens when this process opens the file, rather
  /// than what we assume: a present file can still be unreachable.
  /// </summary>
  public static DataFileState Probe(string path, bool write = false)
  {
    try
    {
      // Opening the file is the only reliable test, since ACLs can deny a file that File.Exists
      // reports as present; wide sharing avoids a false failure when another handle holds it open.
      using var _ = new FileStream(path, FileMode.Open,
        write ? FileAccess.ReadWrite : FileAccess.Read,
        FileShare.ReadWrite | FileShare.Delete);
      return DataFileState.Usable;
    }
    catch (FileNotFoundException) { return DataFileState.Missing; }
    catch (DirectoryNotFoundException) { return DataFileState.Missing; }
    catch (UnauthorizedAccessException) { return DataFileState.Denied; }
    catch (IOException) { return DataFileState.Usable; }
  }

  /// <summary>
  /// Surfaces a denial as its own exception rather than as "absent". The caller
  /// decides what that means.
  /// </summary>
  public static void ThrowIfDenied(string path)
  {
    if (Probe(path) == DataFileState.Denied)
      throw new DataAccessDeniedException(path);
  }

  /// <summary>
  /// The first of the given files this account cannot open, or null.
  ///
  /// A missing file is not a denial: a fresh install has none of this state
  /// yet, and needs to be told to set up rather than handed a startup error.
  /// </summary>
  public static string? FirstDenied(params string[] files)
    => files.FirstOrDefault(file => Probe(file) == DataFileState.Denied);

  /// <summary>
  /// Proves the data folders and files are reachable before anything trusts them.
  /// A bounded, transient-only wait: a denial that lifts between attempts means the
  /// folder was being rewritten when this ran, not that the install is broken.
  /// </summary>
  public static void EnsureUsable(LocalDataDirectory paths, TimeSpan? retryDelay = null)
  {
    // With the default delay, three attempts mean at most about one second of waiting before
    // giving up.
    var delay = retryDelay ?? TimeSpan.FromMilliseconds(500);
    for (var attempt = 1; ; attempt++)
    {
      var denied = FindDenied(paths);
      if (denied is null)
        return;

      // Only a denial seen on the third consecutive check is thrown; the sleep runs between
      // attempts, never after the last.
      if (attempt == 3)
        throw new DataAccessDeniedException(denied);

      Thread.Sleep(delay);
    }
  }

  private static string? FindDenied(LocalDataDirectory paths)
  {
    foreach (var folder in new[] { paths.DataDirectory, paths.MachineKeyDirectory })
      if (FolderDenied(folder))
        return folder;

    // The database is probed for write because the agent must update it, not merely read it.
    if (Probe(paths.DatabasePath, write: true) == DataFileState.Denied)
      return paths.DatabasePath;

    // Missing files in this list are not denials, so a fresh install with none of them passes.
    return FirstDenied(
      paths.DatabasePath + "-wal",
      paths.DatabasePath + "-shm",
      paths.MachineKekPath,
      paths.FiscalJournalPath,
      paths.FiscalJournalMirrorPath,
      paths.CouponLedgerPath,
      paths.PrivateKeyEncPath,
      paths.PrivateKeyLegacyPath,
      paths.CertificatePath,
      paths.MetadataPath,
      paths.RecoveryKeyEncPath,
      paths.LicenseStatePath,
      paths.ModuleGrantPath);
  }

  private static bool FolderDenied(string folder)
  {
    try
    {
      // Reading one entry is enough to trigger the access check; an empty folder still returns
      // false.
      using var entries = Directory.EnumerateFileSystemEntries(folder).GetEnumerator();
      entries.MoveNext();
      return false;
    }
    catch (UnauthorizedAccessException) { return true; }
    catch (IOException) { return false; }
  }
}
