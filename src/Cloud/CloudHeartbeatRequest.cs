/*
 * Immutable heartbeat payload; both fields are nullable, and LastCouponNumber defaults to null.
 */
namespace TelvoBex.Cloud;

public sealed record CloudHeartbeatRequest(
    System.DateTimeOffset? LastSyncAt,
    ulong? LastCouponNumber = null);
