/*
 * Builds encrypted backup packages of the POS data and machine key files, stores them with JSON
 * sidecars, lists them and restores one onto disk. CreateAsync takes a consistent database
 * snapshot and collects the other data files, the article images and the machine files. It packs
 * them with the recovery key, writes the package, then prunes old packages. Restore unpacks the
 * package with a caller-supplied recovery key and checks its coupon number against the current
 * journal. It then overwrites the files on disk and stops the host so it restarts on the restored
 * data. Create and restore hold the same lock, so they never run at the same time.
 */
using TelvoBex.Hosting;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Infrastructure.Time;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace TelvoBex.Application.Backup;

/// <summary>LAN backups: encrypted package on disk, restore after recovery-key check.</summary>
public sealed class BackupService : IBackupService
{
    /// <summary>
    /// The same options write sidecars in CreateAsync and read them back in List, so the property
    /// names match in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions SidecarJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>
    /// The live database and its SQLite side files are left out because CollectFiles adds a
    /// snapshot of the database under data/telrador.db. The recovery-key text file is not copied
    /// into the package.
    /// </summary>
    private static readonly HashSet<string> SkipDataNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "telrador.db",
        "telrador.db-wal",
        "telrador.db-shm",
        "telrador.db-journal",
        "RECOVERY-KEY-SAVE-THIS.txt",
    };

    private readonly LocalDataDirectory _paths;
    private readonly IRecoveryKeyStore _recovery;
    private readonly IDataAtRestProtector _protector;
    private readonly IFiscalJournal _journal;
    private readonly ITelradorClock _clock;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly IOptions<TelvoBexOptions> _agentOptions;
    private readonly IOptions<BackupOptions> _backupOptions;
    private readonly ILogger<BackupService> _logger;
    /// <summary>
    /// Lock shared by CreateAsync and RestoreBytesAsync, so a restore cannot overwrite files while
    /// a package is being collected.
    /// </summary>
    private readonly object _gate = new();

    public BackupService(
        LocalDataDirectory paths,
        IRecoveryKeyStore recovery,
        IDataAtRestProtector protector,
        IFiscalJournal journal,
        ITelradorClock clock,
        IHostApplicationLifetime lifetime,
        IOptions<TelvoBexOptions> agentOptions,
        IOptions<BackupOptions> backupOptions,
        ILogger<BackupService> logger)
    {
        _paths = paths;
        _recovery = recovery;
        _protector = protector;
        _journal = journal;
        _clock = clock;
        _lifetime = lifetime;
        _agentOptions = agentOptions;
        _backupOptions = backupOptions;
        _logger = logger;
    }

    public IReadOnlyList<BackupListItemDto> List()
    {
        EnsureBackupDir();
        var items = new List<BackupListItemDto>();
        // The search is not recursive, so only packages at the top of the backups folder are
        // listed.
        foreach (var file in Directory.GetFiles(_paths.BackupsDirectory, "*.sefbackup"))
        {
            var sidecar = SidecarPath(file);
            BackupListItemDto? meta = null;
            if (File.Exists(sidecar))
            {
                // A sidecar that cannot be parsed is ignored, and the entry falls back to
                // file-system metadata as if no sidecar existed.
                try
                {
                    meta = JsonSerializer.Deserialize<BackupListItemDto>(File.ReadAllText(sidecar), SidecarJson);
                }
                catch
                {
                    meta = null;
                }
            }

            var info = new FileInfo(file);
            // The name and size always come from the file on disk, even when a sidecar exists.
            // Without a sidecar, the write time stands in for CreatedAt and both coupon fields are
            // 0.
            items.Add(meta is not null
                ? meta with { FileName = Path.GetFileName(file), Bytes = info.Length }
                : new BackupListItemDto(
                    Path.GetFileName(file),
                    new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero),
                    info.Length,
                    0,
                    0));
        }

        return items.OrderByDescending(x => x.CreatedAt).ToList();
    }

    public Task<BackupCreateResult> CreateAsync(CancellationToken ct = default)
    {
        // Cancellation is checked only before the lock; once the work starts it runs to the end.
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // The recovery key is the encryption secret passed to Pack, so no package can be
            // produced without it.
            var recoveryKey = _recovery.ReadPlaintext();
            if (string.IsNullOrWhiteSpace(recoveryKey))
                throw new InvalidOperationException("POS nuk ka recovery key. Nuk mund të enkriptohet kopja rezervë.");

            if (!File.Exists(_paths.DatabasePath))
                throw new InvalidOperationException("Baza fiskale mungon nga disku. Shitja është e bllokuar. Kthejeni skedarin telrador.db në vendin e tij.");

            var stampLocal = _clock.ToLocal(_clock.UtcNow);
            // The name has one-second resolution in local time. A second backup in the same second
            // gets the same name, and WriteAllBytes replaces the first.
            var fileName = $"dalronix-{stampLocal:yyyyMMdd-HHmmss}.sefbackup";
            var journalRead = _journal.Read();
            var snap = journalRead.Snapshot;
            // With no journal snapshot, the coupon fields default to 0 and Nuikf stays null.
            var manifest = new TelradorBackupManifest
            {
                CreatedAt = _clock.UtcNow.ToString("O"),
                CouponNumber = snap?.CouponNumber ?? 0,
                CouponCount = snap?.CouponCount ?? 0,
                Nuikf = snap?.Nuikf,
                AppVersion = AppInfo.Version,
            };

            var files = CollectFiles();
            var package = TelradorBackupCodec.Pack(files, manifest, recoveryKey);

            EnsureBackupDir();
            var outPath = Path.Combine(_paths.BackupsDirectory, fileName);
            File.WriteAllBytes(outPath, package);
            DataDirectoryPermissions.TryLockFile(outPath, _logger);

            var dto = new BackupListItemDto(fileName, _clock.UtcNow, package.LongLength, manifest.CouponNumber, manifest.CouponCount);
            // The sidecar is written after the package, so List can briefly see a package without
            // metadata and fall back to file info.
            File.WriteAllText(SidecarPath(outPath), JsonSerializer.Serialize(dto, SidecarJson));

            // Pruning runs after the new package is written, so the new package counts toward the
            // retention limit.
            Prune();
            _logger.LogInformation("Created fiscal backup {File} ({Bytes} bytes, coupon {CouponNumber}).",
                fileName, package.LongLength, manifest.CouponNumber);
            return Task.FromResult(new BackupCreateResult(dto, package));
        }
    }

    public byte[] ReadFile(string fileName)
    {
        // Only a bare file name inside the backups folder is accepted; see ResolveBackupPath.
        var path = ResolveBackupPath(fileName);
        return File.ReadAllBytes(path);
    }

    public Task<BackupRestoreResult> RestoreFileAsync(string fileName, string recoveryKey, bool force, CancellationToken ct = default)
    {
        var package = ReadFile(fileName);
        return RestoreBytesAsync(package, recoveryKey, force, ct);
    }

    public Task<BackupRestoreResult> RestoreBytesAsync(byte[] package, string recoveryKey, bool force, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        ct.ThrowIfCancellationRequested();

        lock (_gate)
        {
            var (manifest, files) = TelradorBackupCodec.Unpack(package, recoveryKey);
            // Both the database and the machine key entry must be present, or nothing is written.
            // CollectFiles adds the machine key only if it exists, so a package made without it
            // cannot be restored.
            if (!files.ContainsKey("data/telrador.db"))
                throw new InvalidDataException("Kopja rezervë nuk përmban telrador.db.");
            if (!files.ContainsKey("machine/machine-kek.bin"))
                throw new InvalidDataException("Kopja rezervë nuk përmban çelësin e makinës.");

            var current = _journal.Read().Snapshot;
            // The age check applies only when force is false, a database exists and the journal
            // has a snapshot. An older coupon number is rejected: a backup at coupon 120 against a
            // current 135 throws, while 135 or higher passes.
            if (!force && File.Exists(_paths.DatabasePath) && current is not null)
            {
                var currentCoupon = current.CouponNumber;
                if (manifest.CouponNumber < currentCoupon)
                {
                    throw new InvalidOperationException(
                        "Ky backup është më i vjetër se POS-i aktual. Shitjet pas kësaj kopjeje do të humbasin. Përsëriteni me konfirmim.");
                }
            }

            ApplyFiles(files);
            _logger.LogWarning(
                "Restored fiscal backup from {CreatedAt} (coupon {CouponNumber}). Agent will restart.",
                manifest.CreatedAt, manifest.CouponNumber);
            // The result is returned after the host has been asked to stop. The process is
            // expected to restart on the restored files.
            LocalProfileHost.RequestRestart();
            _lifetime.StopApplication();
            return Task.FromResult(new BackupRestoreResult(true, manifest));
        }
    }

    private Dictionary<string, byte[]> CollectFiles()
    {
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        // Hot-consistent snapshot while WAL may be active.
        var snapshotPath = Path.Combine(Path.GetTempPath(), "telrador-bak-" + Guid.NewGuid().ToString("N"), "telrador.db");
        try
        {
            // The SQLCipher key is passed only when database encryption is enabled and the
            // SQLCipher library is loaded; otherwise the key is null.
            var key = _agentOptions.Value.EncryptDatabase && SqliteAtRest.IsSqlCipherLoaded()
                ? _protector.GetSqlCipherKey()
                : null;
            SqliteAtRest.SnapshotDatabase(_paths.DatabasePath, snapshotPath, key);
            files["data/telrador.db"] = File.ReadAllBytes(snapshotPath);
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot hide the result or the exception of
            // the snapshot step.
            try
            {
                if (File.Exists(snapshotPath))
                    File.Delete(snapshotPath);
                var dir = Path.GetDirectoryName(snapshotPath);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    Directory.Delete(dir, recursive: true);
            }
            catch
            {
            }
        }

        if (Directory.Exists(_paths.DataDirectory))
        {
            // GetFiles is not recursive, so subfolders of the data folder are not included.
            // Article images are added separately below.
            foreach (var file in Directory.GetFiles(_paths.DataDirectory))
            {
                var name = Path.GetFileName(file);
                if (SkipDataNames.Contains(name))
                    continue;
                files["data/" + name] = File.ReadAllBytes(file);
            }
        }

        if (Directory.Exists(_paths.ArticleImagesDirectory))
        {
            foreach (var file in Directory.GetFiles(_paths.ArticleImagesDirectory, "*.webp"))
            {
                files["data/images/articles/" + Path.GetFileName(file)] = File.ReadAllBytes(file);
            }
        }

        AddIfExists(files, "machine/machine-kek.bin", _paths.MachineKekPath);
        AddIfExists(files, "machine/fiscal-journal.bin", _paths.FiscalJournalPath);
        return files;
    }

    private void ApplyFiles(Dictionary<string, byte[]> files)
    {
        // Pooled SQLite connections are released so the database file can be overwritten.
        SqliteConnection.ClearAllPools();
        Directory.CreateDirectory(_paths.DataDirectory);
        Directory.CreateDirectory(_paths.MachineKeyDirectory);

        // Leftover WAL, shared-memory and journal files from the replaced database are deleted, so
        // SQLite does not pair them with the restored file.
        foreach (var suffix in new[] { "-wal", "-shm", "-journal" })
        {
            var stale = _paths.DatabasePath + suffix;
            if (File.Exists(stale))
                File.Delete(stale);
        }

        // Files on disk that are absent from the package are left as they are; only entries in the
        // package are written.
        foreach (var (zipPath, bytes) in files)
        {
            var target = ResolveRestorePath(zipPath);
            // Entries that map to no target are skipped silently and do not stop the restore.
            if (target is null)
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, bytes);
            DataDirectoryPermissions.TryLockFile(target, _logger);
        }
    }

    private string? ResolveRestorePath(string relative)
    {
        var normalized = relative.Replace('\\', '/');
        // Any entry containing ".." anywhere, or a rooted path, maps to null.
        if (normalized.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(normalized))
            return null;

        // A data/ entry keeps its subpath below the data folder. For example,
        // data/images/articles/x.webp lands in images/articles under the data directory.
        if (normalized.StartsWith("data/", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(_paths.DataDirectory, normalized["data/".Length..].Replace('/', Path.DirectorySeparatorChar));
        if (normalized.StartsWith("machine/", StringComparison.OrdinalIgnoreCase))
        {
            // Under machine/, only the two known file names are mapped, to their fixed paths. Any
            // other machine/ entry maps to null.
            var name = Path.GetFileName(normalized);
            if (string.Equals(name, "machine-kek.bin", StringComparison.OrdinalIgnoreCase))
                return _paths.MachineKekPath;
            if (string.Equals(name, "fiscal-journal.bin", StringComparison.OrdinalIgnoreCase))
                return _paths.FiscalJournalPath;
        }

        return null;
    }

    private void EnsureBackupDir()
    {
        Directory.CreateDirectory(_paths.BackupsDirectory);
        DataDirectoryPermissions.TryLockDirectory(_paths.BackupsDirectory, _logger);
    }

    private void Prune()
    {
        // At least one package is always kept. A Keep of 0 or less acts as 1, and with Keep 5 and
        // seven packages the two oldest are removed.
        var keep = Math.Max(1, _backupOptions.Value.Keep);
        // Age is judged by the file's last write time, not by the time stamp in the name or in the
        // sidecar.
        var files = Directory.GetFiles(_paths.BackupsDirectory, "*.sefbackup")
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Skip(keep)
            .ToList();
        foreach (var file in files)
        {
            TryDelete(file.FullName);
            // The sidecar is removed together with its package, so List never shows metadata for a
            // deleted package.
            TryDelete(SidecarPath(file.FullName));
        }
    }

    private string ResolveBackupPath(string fileName)
    {
        // GetFileName drops any folder part, so "../x/a.sefbackup" becomes "a.sefbackup" before it
        // is validated.
        var name = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(name) || !name.EndsWith(".sefbackup", StringComparison.OrdinalIgnoreCase) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("Emri i skedarit të backup-it nuk është i vlefshëm.");

        var path = Path.GetFullPath(Path.Combine(_paths.BackupsDirectory, name));
        var root = Path.GetFullPath(_paths.BackupsDirectory);
        // After the full path is resolved, it must still start with the backups root and the file
        // must exist. Otherwise a FileNotFoundException carrying the bare name is thrown.
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            throw new FileNotFoundException("Kopja rezervë nuk u gjet.", name);
        return path;
    }

    /// <summary>
    /// The sidecar shares the package's name with a .json extension, e.g.
    /// dalronix-20240101-120000.json.
    /// </summary>
    private static string SidecarPath(string backupPath) => Path.ChangeExtension(backupPath, ".json");

    private static void AddIfExists(Dictionary<string, byte[]> files, string zipPath, string diskPath)
    {
        if (File.Exists(diskPath))
            files[zipPath] = File.ReadAllBytes(diskPath);
    }

    /// <summary>
    /// Delete errors are swallowed, so pruning continues past a file that cannot be removed.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }
}
