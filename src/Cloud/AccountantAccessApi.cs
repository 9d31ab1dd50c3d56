/*
 * Immutable records for exchanging catalog articles with the cloud: an ingest row per edge
 * article, the batch counts and errors returned, the stored cloud article, and a sync count
 * summary.
 */
namespace TelvoBex.Cloud;

/// <summary>
/// Prices are whole minor currency units in a long; both barcode fields are null when omitted.
/// </summary>
public sealed record CloudCatalogArticleIngest(
    Guid EdgeArticleId,
    string Sku,
    string Name,
    long UnitPriceMinor,
    string VatLetter,
    string UnitCode,
    string CategoryCode,
    bool IsActive,
    string? Barcode = null,
    IReadOnlyList<string>? ExtraBarcodes = null);

/// <summary>
/// Barcodes is false when not supplied.
/// </summary>
public sealed record CloudCatalogIngestResponse(
    int Received,
    int Created,
    int Updated,
    IReadOnlyList<string> Errors,
    bool Barcodes = false);

/// <summary>
/// Keeps its own Id alongside the EdgeArticleId it came from, scoped by BusinessId.
/// </summary>
public sealed record CloudCatalogArticle(
    Guid Id,
    Guid BusinessId,
    Guid EdgeArticleId,
    string Sku,
    string Name,
    long UnitPriceMinor,
    string VatLetter,
    string UnitCode,
    string CategoryCode,
    bool IsActive,
    string Source,
    DateTimeOffset UpdatedAt,
    string? Barcode = null,
    IReadOnlyList<string>? ExtraBarcodes = null);

public sealed record CloudCatalogSyncResult(
    string Role,
    int Pushed,
    int Pulled,
    int Created,
    int Updated);
