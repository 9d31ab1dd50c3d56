/*
 * Pushes pending coupon records to the cloud and returns an integer result.
 */
namespace TelvoBex.Application.Cloud;

public interface ICloudCouponSyncService
{
    Task<int> PushPendingAsync(CancellationToken ct = default);
}
