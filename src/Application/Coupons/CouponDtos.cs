using System.Text.Json.Serialization;
using TelvoBex.Domain.Enums;

namespace TelvoBex.Application.Coupons;

/// <summary>
/// Coupon read-model. CouponNumber and ReferenceCouponNumber are ulong; they can exceed
/// JSON Number's exact-integer range (2^53), so they are emitted as decimal strings
/// (JsonNumberHandling.WriteAsString) and still accepted as strings on input
/// (AllowReadingFromString). DailyNumber (uint) and IDs are exact and stay numeric.
/// </summary>
public sealed record CouponDto(
    Guid Id,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)] ulong CouponNumber,
    uint DailyNumber,
    string Nuikf,
    FiscalCouponType Type,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)] ulong? ReferenceCouponNumber,
    string? CancelReason,
    DateTimeOffset IssuedAt,
    long TotalMinor,
    long TotalTaxMinor,
    long TotalNoTaxMinor,
    bool IsOffline,
    TransmitStatus TransmitStatus,
    long? AtkTransactionId,
    string? AtkMessage,
    string? LastTransmitError,
    string? QrPayload,
    long TotalDiscountMinor,
    string? TotalDiscountLabel,
    IReadOnlyList<CouponLineDto> Lines,
    IReadOnlyList<CouponPaymentDto> Payments,
    IReadOnlyList<CouponTaxGroupDto> TaxGroups,
    bool IsTaxBlock = false,
    string? TaxBlockCode = null,
    int? TaxBlockCouponNo = null,
    string? ClockWarning = null);

/// <summary>
/// Cancel request. CouponNumber accepts either a JSON number or a decimal string, so clients that
/// echo the string form from CouponDto can send it back unchanged. It is never written as a string,
/// which only matters if this record is serialized. CouponId and CouponNumber are both optional
/// here; nothing in this record requires one of them, so any such check happens where the request
/// is handled.
/// </summary>
public sealed record CancelRequest(
    string Reason,
    Guid? CouponId = null,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] ulong? CouponNumber = null,
    Guid? OperatorId = null,
    Guid? PosDeviceId = null);
