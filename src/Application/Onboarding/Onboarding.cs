/*
 * Declares immutable records that carry onboarding state, plus the request and reply of an
 * onboarding verification step; they hold data only, with no logic.
 */
using System;

namespace TelvoBex.Application.Onboarding;

/// <summary>
/// The last three parameters have defaults, so callers may omit them, which leaves
/// RecoveryKeyPlaintextOnDisk false and both certificate expiry fields null.
/// </summary>
public sealed record OnboardingStatusDto(
    bool HasPrivateKey,
    bool HasCertificate,
    bool IsOnboarded,
    string? PrivateKeyPath,
    string? CertificatePath,
    string AtkEnvironment,
    ulong? Nui,
    ulong? BranchId,
    ulong? PosId,
    ulong? ApplicationId,
    string? BusinessName,
    DateTimeOffset? OnboardedAtUtc,
    Guid? CloudDeviceId,
    bool CloudEnabled,
    bool ProductKeyRequired,
    bool ProductKeyRedeemed,
    bool CloudLinked,
    bool RecoveryKeyPlaintextOnDisk = false,
    DateTimeOffset? CertificateNotAfterUtc = null,
    int? CertificateDaysLeft = null);

/// <summary>
/// The numeric identifiers are ulong, so negative values cannot be represented.
/// </summary>
public sealed record OnboardingVerifyRequest(ulong Nui, string FiscalizationNo, ulong BranchId, ulong PosId, ulong ApplicationId);

public sealed record OnboardingVerifyResponse(string BusinessName, string VerificationCode);
