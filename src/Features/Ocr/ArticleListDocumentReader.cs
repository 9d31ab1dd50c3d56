/*
 * Immutable records hold one reading of an article list: rows where only Name is required, plus
 * the list's currency, VAT-inclusion flag and warnings.
 */
namespace TelvoBex.Features.Ocr;

public sealed record ArticleRowDocReading(
    string Name,
    string? Code,
    string? Barcode,
    decimal? Price,
    string? Unit,
    decimal? VatPercent,
    string? Category,
    string? Confidence);

public sealed record ArticleListDocReading(
    string? Currency,
    bool? PricesIncludeVat,
    IReadOnlyList<ArticleRowDocReading> Rows,
    IReadOnlyList<string> Warnings);
