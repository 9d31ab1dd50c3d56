/*
 * Records one payment toward a coupon; a coupon may hold several, each Cash unless set otherwise.
 */
using TelvoBex.Domain.Enums;

namespace TelvoBex.Domain.Entities;

public class CouponPayment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CouponId { get; set; }
    public Coupon Coupon { get; set; } = null!;
    public PaymentMethod Method { get; set; } = PaymentMethod.Cash;
    public long AmountMinor { get; set; }
}
