/*
 * Immutable records that carry an article import: the request going in, and the per-row errors,
 * per-row previews and summary counts coming back.
 */
namespace TelvoBex.Application.Catalog;

/// <summary>
/// Request for importing articles. Content is base64-encoded.
/// </summary>
public sealed record ArticleImportRequest(
    Guid BusinessId,
    string Format,
    string ContentBase64,
    bool DryRun = false,
    bool UpdateExisting = true);

public sealed record ArticleImportRowError(int Row, string Message);

/// <summary>
/// Every field is held as a string, including Price, so preview rows carry no typed values.
/// </summary>
public sealed record ArticleImportPreviewRow(
    int Row,
    string Action,
    string Sku,
    string Name,
    string Price,
    string VatLetter,
    string UnitCode,
    string CategoryCode);

/// <summary>
/// Records compare by value, but the two lists compare by reference.
/// </summary>
public sealed record ArticleImportResult(
    bool DryRun,
    int Total,
    int Created,
    int Updated,
    int Skipped,
    int Failed,
    IReadOnlyList<ArticleImportRowError> Errors,
    IReadOnlyList<ArticleImportPreviewRow> Preview);
