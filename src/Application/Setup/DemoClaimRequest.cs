/*
 * Immutable request record carrying one unsigned 64-bit POS identifier.
 */
namespace TelvoBex.Application.Setup;

public sealed record DemoClaimRequest(ulong PosId);
