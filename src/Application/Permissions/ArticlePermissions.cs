/*
 * Works out which article permission keys an update needs by comparing the stored article with the
 * request. Price and promo changes need the price key, deactivation needs the delete key, and any
 * other change needs the edit key. Each key is added at most once, in that order, and the list is
 * empty when nothing relevant changed.
 */
using System;
using System.Collections.Generic;
using TelvoBex.Application.Catalog;

namespace TelvoBex.Application.Permissions;

/// <summary>Klasifikimi 21 i Dok 0.7: çdo nisje e fushës prek fushën e llojit të saj. Fushat teknike s'hyjnë.</summary>
public static class ArticlePermissions
{
    public static IReadOnlyList<string> ForUpdate(ArticleDto current, UpsertArticleRequest r)
    {
        var p = new List<string>();
        var priceDiffers = current.UnitPriceMinor != r.UnitPriceMinor
            || current.PromoEnabled != r.PromoEnabled
            || current.PromoPriceMinor != r.PromoPriceMinor
            || Differs(current.PromoStartsOn, r.PromoStartsOn)
            || Differs(current.PromoEndsOn, r.PromoEndsOn)
            || Differs(current.PromoDailyFrom, r.PromoDailyFrom)
            || Differs(current.PromoDailyTo, r.PromoDailyTo)
            || Differs(current.PromoWeekdays, r.PromoWeekdays);
        if (priceDiffers) p.Add(PermissionCatalog.ArticlePrice);

        // Only an active-to-inactive switch needs the delete key; reactivation counts as an edit
        // below.
        if (current.IsActive && !r.IsActive) p.Add(PermissionCatalog.ArticleDelete);

        // Name is compared trimmed but case-sensitively, while VAT letter, unit and category
        // ignore case; VatLetterWhenPayer is checked only when the request supplies a value.
        var editDiffers = (!current.IsActive && r.IsActive)
            || current.BusinessId != r.BusinessId
            || Differs(current.Sku, r.Sku)
            || !string.Equals(current.Name?.Trim(), r.Name?.Trim(), StringComparison.Ordinal)
            || !string.Equals(current.VatLetter, r.VatLetter?.Trim(), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(current.UnitCode, r.UnitCode?.Trim(), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(current.CategoryCode, r.CategoryCode?.Trim(), StringComparison.OrdinalIgnoreCase)
            || Differs(current.Code, r.Code)
            || Differs(current.Barcode, r.Barcode)
            || (r.VatLetterWhenPayer != null && Differs(current.VatLetterWhenPayer, r.VatLetterWhenPayer));
        if (editDiffers) p.Add(PermissionCatalog.ArticleEdit);

        return p;
    }

    /// <summary>
    /// Null and blank count as equal and surrounding spaces and case are ignored, so null vs "  "
    /// or "ab" vs " AB" do not differ.
    /// </summary>
    private static bool Differs(string? a, string? b) =>
        !string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);

    private static string Norm(string? v) => (v ?? "").Trim();
}
