/*
 * Pushes pending security events to the cloud and returns an integer result.
 */
namespace TelvoBex.Application.Cloud;

public interface ICloudSecurityEventSyncService
{
    Task<int> PushPendingAsync(CancellationToken ct = default);
}
