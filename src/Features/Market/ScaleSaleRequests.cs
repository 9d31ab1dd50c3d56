using TelvoBex.Application.Catalog;

namespace TelvoBex.Features.Market;

// Request/response types for the scale-label surface: re-read a scale barcode to the priced
// article, print shelf labels, and render the shelf-label sheet PDF.

/// <summary>Request. Re-parses a scale barcode to the priced article.</summary>
public sealed record ReadScaleLabelRequest(string Code, IReadOnlyList<ScaleBarcodeFormat>? Formats = null);

/// <summary>Response. The decoded line item plus the priced article.</summary>
public sealed record ScaleLabelDto(
    ArticleDto Article,
    string Kind,
    decimal Quantity,
    long? WeightGrams,
    long? PriceMinor,
    long? Count,
    string ItemCode,
    string Pattern);

/// <summary>One row of shelf-label data for an article, including what was last printed.</summary>
public sealed record ShelfLabelRowDto(
    Guid ArticleId,
    string Name,
    string Code,
    string? Sku,
    string? UnitCode,
    string? CategoryCode,
    long PriceMinor,
    long? WasPriceMinor,
    string Status,
    long? PrintedPriceMinor,
    long? PrintedWasPriceMinor,
    DateTimeOffset? PrintedAt);

/// <summary>Request. Prints a shelf label per article, `Copies` times each, on the given destination.</summary>
public sealed record PrintShelfLabelsRequest(
    IReadOnlyList<Guid> ArticleIds,
    Guid DestinationId,
    int Copies = 1);

/// <summary>Request. Renders a shelf-label sheet PDF in the given `Sheet` format, skipping
/// `Skip` label positions on the first sheet.</summary>
public sealed record ShelfLabelsPdfRequest(
    IReadOnlyList<Guid> ArticleIds,
    string Sheet,
    int Skip = 0);
