/*
 * Return or exchange request in which every member is optional; CouponNumber can also be read from
 * a quoted JSON string.
 */
using System.Text.Json.Serialization;

namespace TelvoBex.Application.Coupons;

public sealed record ReturnRequest(
    Guid? CouponId = null,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] ulong? CouponNumber = null,
    IReadOnlyList<ReturnLineRequest>? Lines = null,
    Guid? OperatorId = null,
    Guid? PosDeviceId = null,
    string? FreeText = null,
    bool Exchange = false);
