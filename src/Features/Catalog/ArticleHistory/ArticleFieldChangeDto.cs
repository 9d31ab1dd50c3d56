namespace TelvoBex.Features.Catalog.ArticleHistory;

/// <summary>Një ndryshim i vetëm i një fushe të artikullit: vlera para, vlera pas dhe etiketa.</summary>
public sealed record ArticleFieldChangeDto(string Field, string Before, string After, string? Label = null);
