using System.Text.Json;
using Microsoft.Extensions.Logging;
using TelvoBex.Infrastructure.Security;

namespace TelvoBex.Persistence;

/// <summary>
/// Makes updating and going back down hard to hurt the fiscal data: on a first boot under a new
/// agent version the database is copied aside in full (data + WAL + SHM) so whoever stays on the
/// older build can go back on that copy. Coming back up on an older version while the data was
/// last opened by a newer one, the copy of the moment before that newer version is put back, but
/// only while no coupon has been issued since: the moment a coupon exists the copy would hide it
/// from the NID. While that is not safe, startup carries on on the newer data.
/// </summary>
public static class UpgradeSnapshot
{
    public const string MarkerFile = "agent-version";

    private const string MetaFile = "snapshot.json";

    // A copy per version that opened the data against its Version: bounded instead of a copy of
    // the store growing under the data folder on every update for years, while still leaving the
    // build the operator came from, and the one before, to go back to.
    private const int Keep = 3;

    private static readonly string[] DbSuffixes = ["", "-wal", "-shm"];

    public enum Outcome { None, SnapshotTaken, Restored, KeptNewerData }

    public static string MarkerPath(LocalDataDirectory paths) => Path.Combine(paths.DataDirectory, MarkerFile);

    public static string SnapshotsDirectory(LocalDataDirectory paths) =>
        Path.Combine(paths.BackupsDirectory, "pre-update");

    /// <summary>
    /// Order: the marker still names the previous version here, so this must run before the
    /// database is opened and before AfterOpen rewrites the marker.
    /// </summary>
    public static Outcome BeforeOpen(LocalDataDirectory paths, string version, ILogger? logger = null)
    {
        if (!File.Exists(paths.DatabasePath))
            return Outcome.None; // Very first run: nothing to protect.

        string? last = ReadMarker(paths);
        int order = Compare(last, version);

        if (order == 0)
            return Outcome.None;

        if (order < 0)
            return Snapshot(paths, last, version, logger);

        // A positive order implies a parsed marker, so last is not null here.
        return Downgrade(paths, last!, version, logger);
    }

    public static void AfterOpen(LocalDataDirectory paths, string version)
    {
        // Written only after a successful open, so a boot that fails to open the database repeats
        // the same transition on the next start.
        File.WriteAllText(MarkerPath(paths), version);
        DataDirectoryPermissions.TryLockFile(MarkerPath(paths));
    }

    private static Outcome Snapshot(LocalDataDirectory paths, string? from, string to, ILogger? logger)
    {
        // The version the data is being left under, "unknown" when there is no marker to name it by.
        string fromVersion = from ?? "unknown";
        string root = SnapshotsDirectory(paths);
        Directory.CreateDirectory(root);
        DataDirectoryPermissions.TryLockDirectory(paths.BackupsDirectory);
        DataDirectoryPermissions.TryLockDirectory(root);

        // A second startup under the same from -> to transition does not take another copy, as
        // long as the data has not been opened (marker rewritten) since that copy was taken.
        (string Folder, Meta Meta)? existing = FindSnapshot(paths, fromVersion, to);
        if (existing != null && existing.Value.Meta.CreatedUtc >= File.GetLastWriteTimeUtc(MarkerPath(paths)))
            return Outcome.None;

        // The yyyyMMddHHmmss prefix makes ordinal name order match creation order, which
        // FindSnapshot and Prune rely on.
        string folder = Path.Combine(root, $"{DateTime.UtcNow:yyyyMMddHHmmss}-{fromVersion}-to-{to}");
        Directory.CreateDirectory(folder);
        DataDirectoryPermissions.TryLockDirectory(folder);

        foreach (string suffix in DbSuffixes)
        {
            string source = paths.DatabasePath + suffix;
            if (!File.Exists(source))
                continue;

            string target = Path.Combine(folder, Path.GetFileName(source));
            File.Copy(source, target, overwrite: true);
            DataDirectoryPermissions.TryLockFile(target);
        }

        // Hashes of the ledger and journal at copy time; Downgrade compares them to tell whether
        // coupons were issued since. A missing file hashes to an empty string.
        var meta = new Meta(fromVersion, to, DateTime.UtcNow, Sha256(paths.CouponLedgerPath), Sha256(paths.FiscalJournalPath));
        File.WriteAllText(Path.Combine(folder, MetaFile), JsonSerializer.Serialize(meta));
        DataDirectoryPermissions.TryLockFile(Path.Combine(folder, MetaFile));

        logger?.LogInformation("Database copied before the update {From} -> {To}: {Dir}", fromVersion, to, folder);
        Prune(root);
        return Outcome.SnapshotTaken;
    }

    private static Outcome Downgrade(LocalDataDirectory paths, string newer, string version, ILogger? logger)
    {
        (string Folder, Meta Meta)? snapshot = FindSnapshot(paths, version, newer);
        if (snapshot == null)
        {
            logger?.LogWarning(
                "Data last opened by agent {Newer}; no copy from before {Version} -> {Newer}: kept as it is.",
                newer, version, newer);
            return Outcome.KeptNewerData;
        }

        (string folder, Meta meta) = snapshot.Value;
        // Any change to either file, not just growth, counts as issued coupons and blocks the
        // restore.
        bool couponsIssued = meta.LedgerSha256 != Sha256(paths.CouponLedgerPath) ||
                       meta.JournalSha256 != Sha256(paths.FiscalJournalPath);

        if (couponsIssued)
        {
            logger?.LogWarning(
                "Data last opened by agent {Newer} and coupons were issued since the copy in {Dir}: " +
                "the copy is not put back, the data is kept.", newer, folder);
            return Outcome.KeptNewerData;
        }

        // Each of data, WAL and SHM is either overwritten from the copy or deleted, so no file of
        // the newer version is left beside the restored database.
        foreach (string suffix in DbSuffixes)
        {
            string target = paths.DatabasePath + suffix;
            string source = Path.Combine(folder, Path.GetFileName(target));

            if (File.Exists(source))
            {
                File.Copy(source, target, overwrite: true);
                DataDirectoryPermissions.TryLockFile(target);
            }
            else if (File.Exists(target))
            {
                // The copy predates the file: carrying a WAL of the newer version over it would
                // replay over the database that is being put back.
                File.Delete(target);
            }
        }

        logger?.LogWarning(
            "Rolled back from agent {Newer}: the database from before that update was put back ({Dir}); " +
            "no coupon was issued since.", newer, folder);
        return Outcome.Restored;
    }

    private static (string Folder, Meta Meta)? FindSnapshot(LocalDataDirectory paths, string from, string to)
    {
        string root = SnapshotsDirectory(paths);
        if (!Directory.Exists(root))
            return null;

        // A name carrying a later timestamp is a later copy: the newest one matching the
        // transition is the one that goes back in, however many were kept along the way.
        foreach (string folder in Directory.GetDirectories(root).OrderByDescending(d => d, StringComparer.Ordinal))
        {
            string metaPath = Path.Combine(folder, MetaFile);
            if (!File.Exists(metaPath))
                continue;

            try
            {
                Meta? meta = JsonSerializer.Deserialize<Meta>(File.ReadAllText(metaPath));
                // Matches on the exact version strings, so "1.2" and "1.2.0" name different
                // transitions here even though Compare treats them as equal.
                if (meta != null && meta.From == from && meta.To == to)
                    return (folder, meta);
            }
            catch (JsonException)
            {
            }
        }

        return null;
    }

    private static void Prune(string root)
    {
        // Keeps the Keep newest folders by name, e.g. with 5 copies the 2 oldest are deleted.
        // Folders not in the timestamp format sort among them by name too.
        foreach (string folder in Directory.GetDirectories(root)
                     .OrderByDescending(d => d, StringComparer.Ordinal).Skip(Keep))
        {
            // Holding a copy over is not worth failing the boot: the next clean start tries again.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }

    /// <summary>Version the data was left under, if it has been opened since this mechanism was added.</summary>
    private static string? ReadMarker(LocalDataDirectory paths)
    {
        try
        {
            // An empty or whitespace-only marker is treated as no marker.
            string raw = File.Exists(MarkerPath(paths)) ? File.ReadAllText(MarkerPath(paths)).Trim() : "";
            return raw.Length > 0 ? raw : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the sign of last against version: negative takes a copy, positive tries a restore.
    /// </summary>
    private static int Compare(string? last, string version)
    {
        if (last == null)
            return -1; // No marker: a database that did not carry one is treated as a first version.

        if (Version.TryParse(last, out Version? lastVersion) && Version.TryParse(version, out Version? current))
            return Normalize(lastVersion).CompareTo(Normalize(current));

        // Ours are three-part SemVer; anything else can only record a transition by text.
        return string.Equals(last, version, StringComparison.Ordinal) ? 0 : -1;
    }

    /// <summary>
    /// Unset Build and Revision are -1, so "1.2" and "1.2.0" would compare unequal without this;
    /// both become 1.2.0.0.
    /// </summary>
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static string Sha256(string path)
    {
        if (!File.Exists(path))
            return "";

        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    private sealed record Meta(string From, string To, DateTime CreatedUtc, string LedgerSha256, string JournalSha256);
}
