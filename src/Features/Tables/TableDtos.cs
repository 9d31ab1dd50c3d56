/*
 * Immutable records describing a floor plan: its grid size, dining areas, and tables with their
 * layout and the state of any linked order.
 */
namespace TelvoBex.Features.Tables;

public sealed record FloorTableDto(
    Guid Id,
    Guid AreaId,
    string Name,
    int Seats,

    string Shape,
    int X,
    int Y,
    int Width,
    int Height,

    Guid? OrderId,
    long? OrderNumber,
    int Guests,
    Guid? WaiterId,
    string? WaiterName,
    DateTimeOffset? OpenedAt,
    long TotalMinor,

    int UnsentLines);

/// <summary>
/// Tables link to areas through AreaId, not by nesting.
/// </summary>
public sealed record FloorDto(
    int Columns,
    int Rows,
    IReadOnlyList<DiningAreaDto> Areas,
    IReadOnlyList<FloorTableDto> Tables);
