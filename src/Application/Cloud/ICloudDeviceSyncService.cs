/*
 * Reports this device to the cloud and returns a boolean outcome.
 */
namespace TelvoBex.Application.Cloud;

public interface ICloudDeviceSyncService
{
    Task<bool> ReportAsync(CancellationToken ct = default);
}
