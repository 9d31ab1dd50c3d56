/*
 * Derives the permission codes a sale, table payment or return request needs by testing which
 * discount, surcharge, no-stock or exchange options it carries with positive values. ForSale can
 * collect several codes, ForTablePayment yields at most one, and ForReturn always yields exactly
 * one.
 */
namespace TelvoBex.Application.Permissions;

using TelvoBex.Application.Coupons;

/// <summary>Maps a provisional request payload to the permission codes it needs.</summary>
public static class RequestPermissions
{
    public static IReadOnlyList<string> ForSale(SaleRequest r)
    {
        var perms = new List<string>();
        // A null Lines list adds nothing, and however many lines carry adjustments, the line code
        // is added only once.
        if (r.Lines is { } ls && ls.Any(HasLineAdjustment)) perms.Add("sale.discount.line");
        if (HasTotalDiscount(r.TotalDiscountPercent, r.TotalDiscountAmountMinor, r.TotalDiscountAmountMicro))
            perms.Add("sale.discount.total");
        if (r.AllowWithoutStock) perms.Add("sale.nostock");
        if (r.Exchange) perms.Add("coupon.exchange");
        return perms;
    }

    /// <summary>Table order: total discount (percent or minor amount).</summary>
    public static IReadOnlyList<string> ForTablePayment(decimal? percent, long? amountMinor)
        => HasTotalDiscount(percent, amountMinor, null)
            ? new[] { "sale.discount.total" }
            : Array.Empty<string>();

    /// <summary>
    /// An exchange replaces the return code rather than adding to it.
    /// </summary>
    public static IReadOnlyList<string> ForReturn(ReturnRequest r)
        => new[] { r.Exchange ? "coupon.exchange" : "coupon.return" };

    /// <summary>
    /// Zero or negative values count as absent, so a line with SurchargePercent 0 and
    /// DiscountAmountMinor 150 returns true.
    /// </summary>
    public static bool HasLineAdjustment(SaleLineRequest l)
        => (l.DiscountPercent.HasValue && l.DiscountPercent.Value > 0)
            || (l.DiscountAmountMinor.HasValue && l.DiscountAmountMinor.Value > 0)
            || (l.DiscountAmountMicro.HasValue && l.DiscountAmountMicro.Value > 0)
            || (l.SurchargePercent.HasValue && l.SurchargePercent.Value > 0)
            || (l.SurchargeAmountMinor.HasValue && l.SurchargeAmountMinor.Value > 0)
            || (l.SurchargeAmountMicro.HasValue && l.SurchargeAmountMicro.Value > 0);

    /// <summary>
    /// Shared by ForSale and ForTablePayment, which passes no micro amount.
    /// </summary>
    private static bool HasTotalDiscount(decimal? percent, long? minor, long? micro)
        => (percent.HasValue && percent.Value > 0)
            || (minor.HasValue && minor.Value > 0)
            || (micro.HasValue && micro.Value > 0);
}
