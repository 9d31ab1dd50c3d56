namespace TelvoBex.Infrastructure.Signing;

/// <summary>
/// Operator-supplied cloud-tenant link, captured during onboarding.
/// </summary>
public sealed record PendingCloudLink(
    Guid DeviceId,
    Guid BusinessId,
    ulong Nui,
    ulong AtkBranchId,
    ulong AtkPosId,
    string DeviceApiKey,
    string? CatalogRole = null,
    string? FiscalizationNo = null,
    ulong? ApplicationId = null,
    string? BusinessName = null,
    bool IsVatPayer = false,
    string? VatNumber = null,
    string? SupportPin = null,
    string? AtkPin = null,
    ulong? CouponCounterResume = null,
    string? Address = null,
    string? City = null,
    string? Phone = null);
