/*
 * Immutable record carrying a recognised purchase-document draft together with its warnings, cost
 * and monthly usage counters.
 */
namespace TelvoBex.Features.Ocr;

/// <summary>
/// Both totals are nullable but LinesGrossMinor is not; Method defaults to "ai", while engine,
/// fallback and daily fields default to null.
/// </summary>
public sealed record OcrPurchaseDraftDto(
    bool IsInvoice,
    string DocumentType,
    OcrSupplierDraft Supplier,
    string? Number,
    string? Date,
    string? Currency,
    IReadOnlyList<OcrLineDraft> Lines,
    long? TotalGrossMinor,
    long? TotalVatMinor,
    long LinesGrossMinor,
    IReadOnlyList<string> Warnings,
    OcrCostDto Cost,
    int UsedThisMonth,
    int MonthlyLimit,
    string Method = "ai",
    string? Engine = null,
    string? FallbackReason = null,
    int? AiUsedToday = null,
    int? AiDailyLimit = null);
