/*
 * Records for saving a modifier group and linking groups to an article by id.
 */
namespace TelvoBex.Features.FastFood;

/// <summary>
/// Included defaults to false; ArticleId may be null.
/// </summary>
public sealed record ModifierOptionRequest(string Name, Guid? ArticleId, bool Included = false);

public sealed record SaveModifierGroupRequest(
    string Name, int MinChoices, int MaxChoices, bool IsActive,
    IReadOnlyList<ModifierOptionRequest> Options);

public sealed record ArticleModifiersDto(Guid ArticleId, IReadOnlyList<Guid> GroupIds);

public sealed record SetArticleModifiersRequest(IReadOnlyList<Guid> GroupIds);
