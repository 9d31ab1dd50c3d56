/*
 * Immutable records that carry article, unit and category upsert inputs, plus one bundle of
 * VAT-rate, unit and category reference lists.
 */
using System;
using System.Collections.Generic;

namespace TelvoBex.Application.Catalog;

/// <summary>
/// Only the first seven parameters are required; promotion schedule values are untyped strings, and
/// IsActive defaults to true.
/// </summary>
public sealed record UpsertArticleRequest(
    Guid BusinessId,
    string Sku,
    string Name,
    long UnitPriceMinor,
    string VatLetter,
    string UnitCode,
    string CategoryCode,
    bool IsActive = true,
    bool PromoEnabled = false,
    long? PromoPriceMinor = null,
    string? PromoStartsOn = null,
    string? PromoEndsOn = null,
    string? PromoDailyFrom = null,
    string? PromoDailyTo = null,
    string? PromoWeekdays = null,
    string? Code = null,
    string? VatLetterWhenPayer = null,
    string? Barcode = null);

public sealed record CatalogReferenceDto(
    IReadOnlyList<VatRateDto> VatRates,
    IReadOnlyList<UnitOfMeasureDto> Units,
    IReadOnlyList<CategoryDto> Categories);

/// <summary>
/// Description may be omitted and defaults to null.
/// </summary>
public sealed record UpsertUnitRequest(
    string Code,
    string Name,
    string? Description = null);

public sealed record UpsertCategoryRequest(
    string Code,
    string Name,
    string? Description = null);
