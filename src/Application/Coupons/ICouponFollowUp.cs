/*
 * Optional callbacks for coupon cancellation and return, each with a default body that does
 * nothing, so implementers override only what they need.
 */
namespace TelvoBex.Application.Coupons;

public interface ICouponFollowUp
{
    /// <summary>
    /// The default returns zero, so nothing goes on account.
    /// </summary>
    Task<long> ReturnOnAccountAsync(Guid originalCouponId, long totalMinor, CancellationToken ct = default) => Task.FromResult<long>(0);

    Task CancelledAsync(Guid originalCouponId, Guid cancelCouponId, ulong cancelNumber, Guid? operatorId, CancellationToken ct = default) => Task.CompletedTask;

    Task ReturnedAsync(Guid originalCouponId, Guid returnCouponId, ulong returnNumber, long onAccountMinor, Guid? operatorId, CancellationToken ct = default) => Task.CompletedTask;
}
