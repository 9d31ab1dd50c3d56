using TelvoBex.Infrastructure.Security;

namespace TelvoBex.Application.Backup;

/// <summary>One backup package in the list; also written beside the package as its JSON sidecar.</summary>
public sealed record BackupListItemDto(string FileName, DateTimeOffset CreatedAt, long Bytes, ulong CouponNumber, int CouponCount);

public sealed record BackupCreateResult(BackupListItemDto Info, byte[] Package);

public sealed record BackupRestoreResult(bool Restarting, TelradorBackupManifest Manifest);
