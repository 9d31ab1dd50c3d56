namespace TelvoBex.Features.Catalog.ArticleHistory;

/// <summary>One recorded change of an article, with the fields it changed.</summary>
public sealed record ArticleHistoryEntryDto(
    DateTimeOffset At,
    string Source,
    bool Created,
    Guid? OperatorId,
    string? OperatorName,
    IReadOnlyList<ArticleFieldChangeDto> Changes);
