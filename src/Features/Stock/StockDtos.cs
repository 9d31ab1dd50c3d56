namespace TelvoBex.Features.Stock;

/// <summary>Επίπεδο αποθέματος ενός είδους. <c>TracksStock</c>/<c>ArticleActive</c> για το γράψιμο —όχι για προβολή.</summary>
public sealed record StockItemDto(
    Guid Id,
    Guid? ArticleId,
    string Name,
    string Sku,
    string UnitCode,
    bool TracksStock,
    bool ArticleActive,
    decimal Quantity,
    long AvgCostMinor,
    long ValueMinor,
    bool HasMovements,
    /// <summary>Κάτω όριο· NULL = χωρίς όριο (δεν προειδοποιεί ποτέ).</summary>
    decimal? MinQuantity = null,
    /// <summary>Barcode είδους (GS1): ό,τι διάβασε η κάμερα αναγνωρίζεται.</summary>
    string? Barcode = null);

/// <summary>
/// Stock overview counts. Expired and ExpiringSoon count lots, not items, and ExpiringSoon already
/// includes the expired lots, so adding the two counts together counts expired lots twice. Both lot
/// counts default to zero when a caller leaves them out, so an omitted count looks the same as
/// having no such lots.
/// </summary>
public sealed record StockSummaryDto(
    int Tracked,
    int Negative,
    int BelowMinimum,
    /// <summary>Παρτίδες (λότα) με λήξη που πέρασε (ποσότητα > 0).</summary>
    int Expired = 0,
    /// <summary>Παρτίδες (λότα) που λήγουν το αργότερο σε 30 μέρες (συμπ. αυτές που έληξαν)· με ποσότητα &gt; 0.</summary>
    int ExpiringSoon = 0);

/// <summary>Παρτίδα/λήξη (LOT/EXPIRY) + το απόθεμά της· ό,τι χρειάζεται η προβολή λήξεων με μία ματιά.</summary>
public sealed record StockLotDto(
    Guid Id,
    Guid StockItemId,
    Guid? ArticleId,
    string ItemName,
    string UnitCode,
    string? LotNo,
    string? ExpiryDate,
    decimal Quantity,
    /// <summary>
    /// Μέρες που απομένουν έως τη λήξη του εκάστοτε λότου:
    /// <c>null</c> = χωρίς λήξη, <c>&lt; 0</c> = έχει ήδη λήξει.
    /// </summary>
    int? DaysLeft);

/// <summary>Ρύθμιση λότου/λήξης και ποσότητας ενός είδους (διόρθωση μετά από απογραφή).</summary>
public sealed record SetStockLotRequest(Guid? LotId, string? LotNo, string? ExpiryDate, decimal? Quantity);
