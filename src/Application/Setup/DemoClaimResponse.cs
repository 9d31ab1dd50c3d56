/*
 * Result of a demo POS claim; admin fields stay null and TillCreated false when only a cashier is
 * added.
 */
namespace TelvoBex.Application.Setup;

public sealed record DemoClaimResponse(
    string BusinessName,
    ulong Nui,
    ulong BranchId,
    ulong PosId,
    ulong ApplicationId,
    string OperatorCode,
    string OperatorPin,
    string? AdminCode = null,
    string? AdminPin = null,
    string? RecoveryKey = null,
    bool TillCreated = false);
