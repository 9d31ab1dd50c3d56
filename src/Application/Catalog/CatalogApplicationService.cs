using System;
using System.Collections.Generic;

namespace TelvoBex.Application.Catalog;

/// <summary>
/// DTO za jedinicu mere.
/// </summary>
public sealed record UnitOfMeasureDto(
    string Code, string Name, string Description, bool IsActive);

/// <summary>DTO za kategoriju robe.</summary>
public sealed record CategoryDto(
    string Code, string Name, string Description, bool IsActive);

/// <summary>
/// DTO za artikal. PromoEnabled/PromoPriceMinor su uključivač i promotivna cena;
/// PromoStartsOn/PromoEndsOn ograničavaju važenje (prazno = bez ograničenja).
/// UnitPriceMinor je redovna cena artikla.
/// </summary>
public sealed record ArticleDto(
    Guid Id, Guid BusinessId, string Sku, string Name, long UnitPriceMinor,
    string VatLetter, string UnitCode, string CategoryCode, bool IsActive,
    DateTimeOffset CreatedAt, bool PromoEnabled = false, long? PromoPriceMinor = null,
    string? PromoStartsOn = null, string? PromoEndsOn = null,
    string? PromoDailyFrom = null, string? PromoDailyTo = null,
    string? PromoWeekdays = null, bool PromoActive = false,
    // Slovo stope je privremeno (nepoznato).
    bool VatLetterPending = false,
    // Kompletna lista BAR kodova artikla.
    IReadOnlyList<string>? Barcodes = null,
    // Šifra artikla; null dok se ne dodeli.
    string? Code = null,
    // Slovo kad je radnja PDV obveznik; null→VatLetter.
    string? VatLetterWhenPayer = null,
    string? Barcode = null);
