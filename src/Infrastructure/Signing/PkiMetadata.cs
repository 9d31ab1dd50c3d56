namespace TelvoBex.Infrastructure.Signing;

/// <summary>
/// Identity captured at the end of onboarding.
/// </summary>
public sealed record PkiMetadata(
    ulong Nui,
    ulong BranchId,
    ulong PosId,
    ulong ApplicationId,
    string BusinessName,
    string Country,
    DateTimeOffset OnboardedAtUtc,
    string AtkEnvironment,
    Guid? CloudDeviceId = null,
    Guid? CloudBusinessId = null,
    string? CloudCatalogRole = null,
    DateTimeOffset? CloudCatalogSince = null,
    string? CloudDeviceApiKey = null,
    bool? CloudDataConsent = null,
    ulong? CouponCounterResume = null,
    bool? CloudBarcodesSeeded = null);
