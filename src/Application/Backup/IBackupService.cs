namespace TelvoBex.Application.Backup;

/// <summary>
/// Lists, creates, reads and restores backup packages by file name.
/// </summary>
public interface IBackupService
{
    IReadOnlyList<BackupListItemDto> List();

    Task<BackupCreateResult> CreateAsync(CancellationToken ct = default);

    byte[] ReadFile(string fileName);

    /// <summary>
    /// The force flag and the recovery key are passed through to the restore gates.
    /// </summary>
    Task<BackupRestoreResult> RestoreFileAsync(string fileName, string? recoveryKey, bool force, CancellationToken ct = default);

    /// <summary>
    /// Restore a package given as bytes (e.g. re-selected in the UI for a path that
    /// lost its copy): it is staged through the SAME gates as an on-disk package, and a
    /// consumed copy is put back, so the post-restore hook still runs on the attempt.
    /// </summary>
    Task<BackupRestoreResult> RestoreBytesAsync(byte[] package, string? recoveryKey, bool force, CancellationToken ct = default);
}
