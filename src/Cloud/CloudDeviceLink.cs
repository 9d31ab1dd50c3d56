/*
 * Immutable positional record tying one device to its tenant, business, branch and POS ids, plus
 * optional business and access details.
 */
namespace TelvoBex.Cloud;

/// <summary>
/// Only the first nine parameters are required; the others default to null or false, so callers can
/// leave out any trailing run of them.
/// </summary>
public sealed record CloudDeviceLink(
    Guid DeviceId,
    Guid TenantId,
    Guid BusinessId,
    ulong Nui,
    string FiscalizationNo,
    ulong AtkBranchId,
    ulong AtkPosId,
    ulong? ApplicationId,
    string BusinessName,
    string? CatalogRole = null,
    bool DataConsent = false,
    string? DeviceApiKey = null,
    bool? IsVatPayer = null,
    string? VatNumber = null,
    string? SupportPin = null,
    string? AtkPin = null,
    string? AtkAuditPassword = null,
    bool UnlockAttempts = false,
    ulong? CouponCounterResume = null,
    string? Address = null,
    string? City = null,
    string? Phone = null,
    string? NameFromCloud = null,
    string? UnitNameFromCloud = null);
