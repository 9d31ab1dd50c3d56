/*
 * Immutable records carry onboarding input, given as full details, a token or a product key, and
 * results: device details, or certificate and key file paths.
 */
namespace TelvoBex.Application.Onboarding;

/// <summary>
/// Country and ForceNewKey are optional and take the shown defaults when omitted.
/// </summary>
public sealed record OnboardingCompleteRequest(
    ulong Nui,
    string FiscalizationNo,
    ulong BranchId,
    ulong PosId,
    ulong ApplicationId,
    string BusinessName,
    string VerificationCode,
    string Country = "RKS",
    bool ForceNewKey = false);

public sealed record OnboardingFromTokenRequest(
    string Token,
    string Label);

public sealed record OnboardingProductKeyRequest(
    string ProductKey,
    string Label);

/// <summary>
/// ApplicationId is nullable here, unlike in the request, and the last four members default to
/// false or null.
/// </summary>
public sealed record OnboardingFromTokenResponse(
    Guid CloudDeviceId,
    ulong Nui,
    string FiscalizationNo,
    ulong BranchId,
    ulong PosId,
    ulong? ApplicationId,
    string BusinessName,
    bool IsVatPayer = false,
    string? VatNumber = null,
    string? SupportPin = null,
    string? AtkPin = null);

public sealed record OnboardingCompleteResponse(
    string BusinessName,
    string CertificatePath,
    string PrivateKeyPath,
    bool GeneratedNewKey,
    DateTimeOffset OnboardedAtUtc);
