namespace TelvoBex.Features.Ocr;

/// <summary>
/// One counting-sheet draft row.
/// StockItemId is the proposed match, StockItemName the name of that stock item.
/// </summary>
public sealed record CountRowDraft(
    int RowNo,
    string Name,
    decimal? Counted,
    Guid? StockItemId,
    string? StockItemName,
    string Match,
    string Confidence);

/// <summary>
/// The counting-sheet draft: its rows, the warnings raised while reading, and how it was read.
/// </summary>
public sealed record CountSheetDraft(
    IReadOnlyList<CountRowDraft> Rows,
    IReadOnlyList<string> Warnings,
    OcrMethodInfo Read);
