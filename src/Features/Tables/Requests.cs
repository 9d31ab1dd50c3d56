/*
 * Input records for editing tables, saving a floor layout and working with orders; the
 * DataAnnotations attributes set lengths and ranges that a validator checks.
 */
using System.ComponentModel.DataAnnotations;

namespace TelvoBex.Features.Tables;

/// <summary>
/// Position and size fields carry no range limits.
/// </summary>
public sealed record UpsertTableRequest(
    [Required] Guid AreaId,
    [Required, MaxLength(32)] string Name,
    [Range(1, 99)] int Seats,
    [MaxLength(8)] string Shape,
    int X, int Y, int Width, int Height, bool IsActive = true);

public sealed record TablePlace(Guid TableId, int X, int Y, int Width, int Height);

public sealed record SaveLayoutRequest(IReadOnlyList<TablePlace> Tables);

public sealed record OpenOrderRequest(
    [Range(1, 100)] int Guests,
    Guid? WaiterId);

public sealed record OrderLineRequest(
    [Required] Guid ArticleId,
    [Range(0.01, 999)] decimal Quantity,
    [MaxLength(120)] string? Note = null);

/// <summary>
/// MinLength(1) rejects an empty Lines list.
/// </summary>
public sealed record AddOrderLinesRequest(
    [Required, MinLength(1)] IReadOnlyList<OrderLineRequest> Lines);

/// <summary>
/// Unlike OrderLineRequest, the range here admits a quantity of zero.
/// </summary>
public sealed record SetLineQuantityRequest(
    [Range(0, 999)] decimal Quantity,
    [MaxLength(120)] string? Note = null);

public sealed record ReasonRequest([MaxLength(200)] string? Reason);
