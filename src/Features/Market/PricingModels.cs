/*
 * Data records for listing article prices, requesting price changes or shelf labels, and
 * previewing price results; every money amount is a long count of minor currency units.
 */
using System.ComponentModel.DataAnnotations;

namespace TelvoBex.Features.Market;

public sealed record PriceArticleDto(
    Guid ArticleId,
    string Name,
    string? Code,
    string? Sku,
    string? UnitCode,
    string? CategoryCode,
    string? VatLetter,
    long PriceMinor,
    bool PromoActive,
    long? LastCostMinor,
    bool? LastCostNet,
    Guid? SupplierId,
    string? SupplierName,
    string? LastPurchaseDate,
    string? Brand = null);

/// <summary>
/// Required rejects only a null list, so an empty ArticleIds passes here, unlike
/// MarkShelfLabelsRequest, which also needs MinLength(1).
/// </summary>
public sealed record PriceChangeRequest(
    [property: Required] IReadOnlyList<Guid> ArticleIds,
    [property: Required] PriceRule Rule,
    string? StartsOn = null);

public sealed record MarkShelfLabelsRequest(
    [property: Required, MinLength(1, ErrorMessage = "Selectează cel puțin un articol")]
    IReadOnlyList<Guid> ArticleIds);

/// <summary>
/// NewPriceMinor, CostMinor and MarkupPercent may each be null, with Problem holding optional text
/// for the row.
/// </summary>
public sealed record PricePreviewRowDto(
    Guid ArticleId,
    string Name,
    long OldPriceMinor,
    long? NewPriceMinor,
    long? CostMinor,
    decimal? MarkupPercent,
    string? Problem);
