/*
 * Immutable records that carry a cloud license check result and a device's batch of coupons for
 * ingest, with each coupon holding its lines, payments and tax groups.
 */
using TelvoBex.Features.Modules;

namespace TelvoBex.Cloud;

/// <summary>
/// Modules defaults to null, so callers can omit the module grant.
/// </summary>
public sealed record CloudLicense(
    string State,
    DateTimeOffset CheckedAt,
    string? BusinessName,
    SignedModuleGrant? Modules = null);

/// <summary>
/// Ties every listed coupon to one device.
/// </summary>
public sealed record CloudCouponIngestRequest(
    Guid DeviceId,
    IReadOnlyList<CloudCouponIngestItem> Coupons);

/// <summary>
/// Money amounts are long values in minor units; nullable fields may be absent.
/// </summary>
public sealed record CloudCouponIngestItem(
    ulong CouponNumber,
    string Nuikf,
    string Type,
    DateTimeOffset IssuedAt,
    long IssuedAtUnix,
    long TotalMinor,
    long TotalTaxMinor,
    long TotalNoTaxMinor,
    long TotalDiscountMinor,
    string? TotalDiscountLabel,
    bool IsOffline,
    string? AtkSyncStatus,
    long? AtkTransactionId,
    ulong? ReferenceCouponNumber,
    string? CancelReason,
    string FreeText,
    string PosCouponBase64,
    string SignatureBase64,
    IReadOnlyList<CloudCouponLineIngest> Lines,
    IReadOnlyList<CloudCouponPaymentIngest> Payments,
    IReadOnlyList<CloudCouponTaxGroupIngest> TaxGroups);
