namespace TelvoBex.Application.Cloud;

public sealed partial class CloudConsentService
{
    /// <summary>
    /// Cloud configured, linked (a cloud device id is stored) and consent granted, read from the
    /// local metadata; the cloud is not asked.
    /// </summary>
    public CloudConsentStatusDto GetStatus()
    {
        var meta = keys.ReadMetadata();
        return new(
            options.Value.IsConfigured,
            meta?.CloudDeviceId is not null,
            meta?.CloudDataConsent == true,
            Explanation);
    }
}
