/*
 * Exception raised when a coupon is refused; it carries the coupon id, number, numeric status and
 * reason as read-only properties, and passes only the message to the base exception.
 */
namespace TelvoBex.Application.Coupons;

/// <summary>ATK ka refuzuar kuponin.</summary>
public sealed class AtkRejectedException : InvalidOperationException
{
    public AtkRejectedException(Guid couponId, ulong couponNumber, int atkStatus, string reason, string message)
        : base(message)
    {
        CouponId = couponId;
        CouponNumber = couponNumber;
        AtkStatus = atkStatus;
        Reason = reason;
    }

    public Guid CouponId { get; }
    public ulong CouponNumber { get; }
    public int AtkStatus { get; }
    public string Reason { get; }
}
