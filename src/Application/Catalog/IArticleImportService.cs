namespace TelvoBex.Application.Catalog;

/// <summary>v13 §1.12 batch import (100-row cap, per-line results).</summary>
public interface IArticleImportService
{
    /// <summary>
    /// Imports a batch of articles and returns a result for each line.
    /// </summary>
    Task<ArticleImportResult> ImportAsync(ArticleImportRequest request, CancellationToken ct = default);
}
