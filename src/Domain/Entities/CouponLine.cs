/*
 * Stores one line of a coupon with its own name, unit, price and VAT letter, so the line stands
 * apart from the article, whose ArticleId link may be null.
 */
namespace TelvoBex.Domain.Entities;

/// <summary>Coupon line.</summary>
public class CouponLine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CouponId { get; set; }
    public Coupon Coupon { get; set; } = null!;
    public int LineNo { get; set; }
    public Guid? ArticleId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string UnitCode { get; set; } = "EA";
    public float Quantity { get; set; }
    public long UnitPriceMinor { get; set; }
    public long LineTotalMinor { get; set; }
    /// <summary>
    /// Line totals and discounts are kept both in minor units and in a finer micro scale beside
    /// them.
    /// </summary>
    public long LineTotalMicro { get; set; }
    public string VatLetter { get; set; } = "E";
    public string? CategoryCode { get; set; }
    public string? DiscountLabel { get; set; }
    public long DiscountMinor { get; set; }
    public long DiscountMicro { get; set; }
    public long PromoMicro { get; set; }
}
