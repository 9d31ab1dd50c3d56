/*
 * Immutable records and one mutable request class carry data about POS devices, operators, the
 * readiness summary and admin PIN resets.
 */
namespace TelvoBex.Application.Setup;

public sealed record UpsertPosDeviceRequest(Guid BranchId, ulong AtkPosId, ulong? ApplicationId, string Label, bool IsActive = true);

public sealed record OperatorDto(Guid Id, Guid BusinessId, string Code, string Name, string Role, bool IsActive, bool MustChangePin, DateTimeOffset CreatedAt, string? DisplayName = null);

/// <summary>
/// If the caller omits them, the operator gets the Cashier role, is active, and has null
/// MustChangePin and DisplayName.
/// </summary>
public sealed record UpsertOperatorRequest(Guid BusinessId, string Code, string Name, string Pin, string Role = "Cashier", bool IsActive = true, bool? MustChangePin = null, string? DisplayName = null);

public sealed record OperatorDeleteResult(bool Deleted, bool Deactivated);

public sealed record SetupSummaryDto(
    BusinessDto Business,
    int BranchCount,
    int PosDeviceCount,
    int OperatorCount,
    bool IsReady);

public sealed class ResetAdminPinRequest
{
    public string? AdminCode { get; set; }
    /// <summary>
    /// RecoveryKey and NewPin start as empty strings rather than null; AdminCode can stay null.
    /// </summary>
    public string RecoveryKey { get; set; } = string.Empty;
    public string NewPin { get; set; } = string.Empty;
}
