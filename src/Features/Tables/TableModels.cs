using System;
using System.Collections.Generic;

namespace TelvoBex.Features.Tables;

/// <summary>
/// A branch salon/terrace. Paper-cheap: areas are laid out on a grid the
/// operator drags tables around. <see cref="SortOrder"/> drives the tab order.
/// </summary>
public sealed class DiningArea
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>
    /// Areas with equal SortOrder values have no defined tab order between them.
    /// </summary>
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>
/// A table — shape is name-only ("square" | "round") on the floor canvas;
/// (<see cref="X"/>, <see cref="Y"/>) is the grid origin and
/// (<see cref="Width"/>, <see cref="Height"/>) the footprint in grid cells.
/// </summary>
public sealed class DiningTable
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid AreaId { get; set; }
    public string Name { get; set; } = "";
    public int Seats { get; set; } = 4;
    /// <summary>
    /// Only "square" and "round" are drawn, and any other value is stored unchanged.
    /// </summary>
    public string Shape { get; set; } = "square";
    /// <summary>
    /// X and Y are grid cells, not pixels; the default footprint is 2 × 2 cells.
    /// </summary>
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; } = 2;
    public int Height { get; set; } = 2;
    public bool IsActive { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>
/// An opened table order — the running bill <c>T{number}</c>. One Open order
/// per table at a time; it settles into a real workflow sale when the table
/// pays, or ends Cancelled + audited. Submitted lines are musata-priced.
/// </summary>
public sealed class TableOrder
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Running <c>T{number}</c>.</summary>
    public long Number { get; set; }
    /// <summary>
    /// With at most one Open order per table, a move or merge has to keep that rule for the
    /// destination table.
    /// </summary>
    public Guid TableId { get; set; }
    public int Guests { get; set; }
    public Guid? WaiterId { get; set; }
    /// <summary>"Open" | "Paid" | "Cancelled".</summary>
    public string Status { get; set; } = "Open";
    public DateTimeOffset OpenedAt { get; set; }
    public Guid? OpenedBy { get; set; }
    /// <summary>
    /// The closed fields stay null while the order is Open and are filled when it is paid or
    /// cancelled.
    /// </summary>
    public DateTimeOffset? ClosedAt { get; set; }
    public Guid? ClosedBy { get; set; }
    /// <summary>
    /// This field is set only on the Cancelled path.
    /// </summary>
    public string? CancelReason { get; set; }

    /// <summary>
    /// The list starts empty so new orders never hold a null Lines.
    /// </summary>
    public List<TableOrderLine> Lines { get; set; } = new();
}
