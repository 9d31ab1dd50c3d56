/*
 * Records that carry pharmacy article flags, substitute lookup results and prescription save
 * requests between the API and its callers.
 */
namespace TelvoBex.Features.Pharmacy;

public sealed record PharmacyArticleDto(Guid ArticleId, bool RequiresPrescription, bool Controlled);

public sealed record SetPharmacyArticleRequest(bool RequiresPrescription, bool Controlled);

public sealed record SubstituteDto(Guid ArticleId, string Name, string Sku, long UnitPriceMinor, string UnitCode,
    string? Dose, bool SameDose, decimal? Stock);

/// <summary>
/// Substance and Dose are nullable, and Items holds the candidate substitutes.
/// </summary>
public sealed record SubstitutesDto(string? Substance, string? Dose, IReadOnlyList<SubstituteDto> Items);

public sealed record SavePrescriptionRequest(Guid CouponId, string? Number, string? Doctor);
