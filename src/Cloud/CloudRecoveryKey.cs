/*
 * Records for submitting a recovery key as text and receiving a status string.
 */
namespace TelvoBex.Cloud;

public sealed record CloudRecoveryKeyRequest(string RecoveryKey);

public sealed record CloudRecoveryKeyResponse(string Status);
