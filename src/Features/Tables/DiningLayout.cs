namespace TelvoBex.Features.Tables;

/// <summary>
/// Fixed geometry of the floor-plan grid, in grid cells (24 x 16 — 384 cells). Kept in one place so every part of the
/// program agrees on the grid size.
/// </summary>
public static class DiningLayout
{
    /// <summary>Number of columns.</summary>
    public const int Columns = 24;

    /// <summary>Number of rows.</summary>
    public const int Rows = 16;
}
