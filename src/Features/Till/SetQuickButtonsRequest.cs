namespace TelvoBex.Features.Till;

/// <summary>
/// Whole-list replace of the till's quick buttons, in the given order.
/// </summary>
public sealed record SetQuickButtonsRequest(IReadOnlyList<Guid> ArticleIds);
