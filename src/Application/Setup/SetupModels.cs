namespace TelvoBex.Application.Setup;

/// <summary>
/// Единый запрос на upsert бизнес-юнита (ИНН + название + адрес + телефон).
/// </summary>
public sealed record UpsertBusinessRequest(
    ulong Nui,
    string Name,
    string VatNumber,
    string Address,
    string City,
    string Phone,
    string? UnitName = null,
    bool IsVatPayer = false);

/// <summary>
/// Филиал (редактирование UI / детали бизнес-юнита).
/// </summary>
public sealed record BranchDto(
    Guid Id,
    Guid BusinessId,
    ulong AtkBranchId,
    string? Name,
    string? Address,
    string? City,
    string? Phone,
    bool IsActive);

/// <summary>
/// Branch upsert request. IsActive defaults to true, so a caller that leaves it out sends an active
/// branch. Name, address, city and phone may be null, while BusinessId and AtkBranchId are always
/// required.
/// </summary>
public sealed record UpsertBranchRequest(
    Guid BusinessId,
    ulong AtkBranchId,
    string? Name,
    string? Address,
    string? City,
    string? Phone,
    bool IsActive = true);

/// <summary>
/// POS device linked to a branch by BranchId. ApplicationId, Label and TelradorIdentifier are nullable,
/// so a device record can exist without them.
/// </summary>
public sealed record PosDeviceDto(
    Guid Id,
    Guid BranchId,
    ulong AtkPosId,
    ulong? ApplicationId,
    string? Label,
    string? TelradorIdentifier,
    bool IsActive);
