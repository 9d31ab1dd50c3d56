/*
 * Records that carry dining areas and their tables, including each table's shape, position and
 * size on the floor layout.
 */
using TelvoBex.Domain.Entities;

namespace TelvoBex.Features.Tables;

public sealed record DiningAreaDto(Guid Id, string Name, int SortOrder, bool IsActive, IReadOnlyList<DiningTableDto> Tables);

public sealed record DiningTableDto(Guid Id, Guid AreaId, string Name, int Seats, string Shape, int X, int Y, int Width, int Height, bool IsActive);
