namespace TelvoBex.Features.Market;

/// <summary>What a scale value stands for — only the unit distinguishes them.</summary>
public enum ScaleValueKind
{
    /// <summary>
    /// The kinds are told apart only by unit, so a reading without a unit cannot be classified.
    /// </summary>
    Weight,
    Price,
    Count
}
