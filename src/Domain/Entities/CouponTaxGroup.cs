/*
 * Holds, for one VAT letter on a coupon, the taxable total and the tax amount, both in minor
 * units.
 */
namespace TelvoBex.Domain.Entities;

/// <summary>Totals per VAT letter.</summary>
public class CouponTaxGroup
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CouponId { get; set; }
    public Coupon Coupon { get; set; } = null!;
    public string VatLetter { get; set; } = string.Empty;
    public long TotalForTaxMinor { get; set; }
    public long TotalTaxMinor { get; set; }
}
