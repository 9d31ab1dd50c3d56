namespace TelvoBex.Application.Outbox;

using System.Text.Json.Serialization;
using TelvoBex.Domain.Enums;

/// <summary>One dequeued coupon's flush outcome.</summary>
/// <param name="CouponNumber">uint64 on the wire — decimal string.</param>
public sealed record OutboxFlushItemDto(
    Guid CouponId,
    [property: JsonNumberHandling(
        JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    ulong CouponNumber,
    FiscalCouponType Type,
    TransmitStatus Status,
    string? Error);

/// <summary>Flush summary.</summary>
public sealed record OutboxFlushResultDto(
    int Attempted,
    int Sent,
    int StillPending,
    IReadOnlyList<OutboxFlushItemDto> Items);

/// <summary>Live outbox status: pending count + force-offline flag.</summary>
public sealed record OutboxStatusDto(int Pending, bool ForceOffline);
