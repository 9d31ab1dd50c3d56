/*
 * Request and response shapes for claiming a product key: the reply carries business identifiers,
 * operator and admin codes with PINs, and a recovery key.
 */
namespace TelvoBex.Application.Setup;

/// <summary>Product key claim.</summary>
public sealed record ProductKeyClaimRequest(string ProductKey, string? Label = null);

public sealed record ProductKeyClaimResponse(
    string BusinessName,
    ulong Nui,
    ulong BranchId,
    ulong PosId,
    ulong ApplicationId,
    string OperatorCode,
    string OperatorPin,
    string AdminCode,
    string AdminPin,
    string RecoveryKey,
    string? RecoveryKeyEmail = null);
