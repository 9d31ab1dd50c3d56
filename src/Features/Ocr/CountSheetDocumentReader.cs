/*
 * Immutable records hold one reading of a count sheet: optional date text, rows whose fields are
 * all optional, and warnings.
 */
namespace TelvoBex.Features.Ocr;

public sealed record CountRowDocReading(
    int? RowNo,
    string? Name,
    string? Code,
    decimal? Counted,
    string? Confidence);

public sealed record CountSheetDocReading(
    string? Date,
    IReadOnlyList<CountRowDocReading> Rows,
    IReadOnlyList<string> Warnings);
