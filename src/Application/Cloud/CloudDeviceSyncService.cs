namespace TelvoBex.Application.Cloud;

using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

using TelvoBex.Cloud;
using TelvoBex.Infrastructure.Signing;

/// <summary>
/// Reports this linked device to the cloud together with the expiry of its ATK certificate.
/// Called right after onboarding and again by the heartbeat, which retries after a failure.
/// </summary>
public sealed class CloudDeviceSyncService(ICloudClient cloud, IFiscalKeyStore keys, ILogger<CloudDeviceSyncService> logger) : ICloudDeviceSyncService
{
    public async Task<bool> ReportAsync(CancellationToken ct = default)
    {
        // Without cloud configuration or a device link there is nothing to report to.
        if (!cloud.IsEnabled) return false;
        var meta = keys.ReadMetadata();
        if (meta?.CloudDeviceId is not { } deviceId || string.IsNullOrWhiteSpace(meta.CloudDeviceApiKey)) return false;

        try
        {
            await cloud.ActivateAsync(deviceId, CertificateNotAfter(), ct);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Device report to the cloud failed; it will be retried.");
            return false;
        }
    }

    /// <summary>Null when no certificate is stored or the stored PEM does not parse.</summary>
    private DateTimeOffset? CertificateNotAfter()
    {
        try
        {
            var pem = keys.ReadCertificatePem();
            if (string.IsNullOrWhiteSpace(pem)) return null;
            using var cert = X509Certificate2.CreateFromPem(pem.AsSpan());
            return new DateTimeOffset(cert.NotAfter.ToUniversalTime(), TimeSpan.Zero);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "ATK certificate could not be parsed for its expiry.");
            return null;
        }
    }
}
