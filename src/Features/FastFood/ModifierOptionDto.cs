namespace TelvoBex.Features.FastFood;

/// <summary>
/// Opsion modifikuesi; `Included` — i përfshirë, nuk shtohet veçmas.
/// </summary>
public sealed record ModifierOptionDto(
    Guid Id, string Name, Guid? ArticleId, string? ArticleName, long? PriceMinor, bool Included = false);
