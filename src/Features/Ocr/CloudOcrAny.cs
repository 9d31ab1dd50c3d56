namespace TelvoBex.Features.Ocr;

/// <summary>
/// The result of the kind-aware cloud read (ADR-013): only the reading that matches
/// <see cref="Kind"/> is set, with the cost and the current usage against the limits.
/// </summary>
public sealed record CloudOcrAny(
    string Kind,
    CloudInvoiceReading? Invoice,
    PartnerDocReading? Partner,
    ArticleListDocReading? ArticleList,
    CountSheetDocReading? CountSheet,
    OcrCostDto Cost,
    int UsedThisMonth,
    int MonthlyLimit,
    int UsedToday = 0,
    int DailyLimit = 0);
