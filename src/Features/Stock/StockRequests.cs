/*
 * Immutable records for stock request bodies and response shapes, serialized with
 * System.Text.Json; only CouponNumber has custom number handling.
 */
using System.Text.Json.Serialization;

namespace TelvoBex.Features.Stock;

public sealed record StockMinimumRequest(decimal? Minimum);

/// <summary>
/// CouponNumber is written as a JSON string and may be read from one, so ulong values above 2^53
/// keep their precision in clients that parse numbers as doubles.
/// </summary>
public sealed record StockMovementDto(
    Guid Id,
    long Seq,
    string Type,
    decimal Quantity,
    long UnitCostMinor,
    string CostBasis,
    DateTimeOffset OccurredAt,
    Guid? OperatorId,
    string? OperatorName,
    Guid? CouponId,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    ulong? CouponNumber,
    Guid? PurchaseInvoiceLineId,
    string? Reason);

public sealed record StockIntegrityDto(
    bool Ok,
    long? BrokenAtSeq,
    long Movements,
    DateTimeOffset StartedAt);

public sealed record SetStockTrackingRequest(bool TracksStock);

/// <summary>
/// UnitCostMinor defaults to null, so a request body may omit it.
/// </summary>
public sealed record StockCountRequest(
    decimal Quantity,
    string Reason,
    long? UnitCostMinor = null);

/// <summary>
/// LotId defaults to null, so a request body may omit it.
/// </summary>
public sealed record StockWasteRequest(
    decimal Quantity,
    string Reason,
    Guid? LotId = null);
