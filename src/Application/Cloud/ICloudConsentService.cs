/*
 * Reads the current cloud-consent status, and asynchronously grants or withdraws consent.
 */
namespace TelvoBex.Application.Cloud;

public interface ICloudConsentService
{
    CloudConsentStatusDto GetStatus();
    Task<CloudConsentChangeDto> SetAsync(bool granted, CancellationToken ct = default);
}
