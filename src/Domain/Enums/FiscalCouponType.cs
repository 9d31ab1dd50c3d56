namespace TelvoBex.Domain.Enums;

/// <summary>Appendix A coupon type for <c>POST /coupons</c>.</summary>
public enum FiscalCouponType
{
    /// <summary>
    /// Same numbers as the Sale, Cancel and Return values of the wire enum.
    /// </summary>
    Sale = 1,
    Cancel = 2,
    Return = 3,
}
