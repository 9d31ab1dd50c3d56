/*
 * Immutable positional record holding a device's ids, label, status text and three optional
 * timestamps.
 */
namespace TelvoBex.Cloud;

public sealed record CloudDeviceDto(
    Guid Id,
    Guid BranchId,
    ulong AtkPosId,
    ulong? ApplicationId,
    string Label,
    string Status,
    DateTimeOffset? LastSeenAt,
    DateTimeOffset? LastSyncAt,
    DateTimeOffset? CertificateExpiresAt);
