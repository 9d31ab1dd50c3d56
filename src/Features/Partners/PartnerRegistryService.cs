using System.Net.Http;
using TelvoBex.Cloud;
using TelvoBex.Infrastructure.Signing;

namespace TelvoBex.Features.Partners;

/// <summary>One business from the central registry — the shape the UI already uses.</summary>
/// <param name="Stale">The cached row is past its freshness window. The caller still gets it — that's the whole point of an offline-first cache — just
/// flagged, so the cashier sees the stamp instead of assuming the record was just checked.</param>
public sealed record RegistryBusinessDto(
    string Nui, string Name, string TradeName, string BusinessType, string FiscalNumber,
    string Address, string Municipality, string Place, string Status, string Source,
    DateTimeOffset CheckedAt, bool Stale, string? Phone = null, string? Email = null, string? ContactPerson = null,
    string? Website = null, string? Activity = null);

/// <summary>Contribute what the ARBK look-up returned — the directory gets better each time the till looks anything up.</summary>
public sealed record ContributeRegistryRequest(
    string Nui, string Name, string? TradeName, string? BusinessType, string? FiscalNumber,
    string? Address, string? Municipality, string? Place, string? Status, string Source,
    string? Phone = null, string? Email = null, string? ContactPerson = null, string? Website = null, string? Activity = null);

/// <summary>
/// The till's side of the registry. The cloud is the directory and is the one that talks to ARBK, so this is deliberately thin:
/// look-up asks the cloud and returns its answer, contribute hands a fresh business over.
/// </summary>
public sealed class PartnerRegistryService
{
    private readonly ICloudClient cloud;
    private readonly IFiscalKeyStore keys;
    private readonly ILogger<PartnerRegistryService> logger;

    public PartnerRegistryService(ICloudClient cloud, IFiscalKeyStore keys, ILogger<PartnerRegistryService> logger)
    {
        this.cloud = cloud;
        this.keys = keys;
        this.logger = logger;
    }

    /// <summary>The device row that the <c>x-api-key</c> on the call carries, or nothing when this till never got cloud identity — the registry
    /// is a cloud endpoint, and until OTP activation there is no token to make the call with.</summary>
    private Guid? DeviceId()
    {
        if (!cloud.IsEnabled) return null;
        PkiMetadata? meta = keys.ReadMetadata();
        return meta?.CloudDeviceId is { } id && !string.IsNullOrWhiteSpace(meta.CloudDeviceApiKey) ? id : null;
    }

    /// <returns>The business, or <c>null</c> if the directory has not got it yet — and also when the cloud is not reached at all. Both of those
    /// send the till to ARBK; the difference between them is only whether there is something to contribute back.</returns>
    public async Task<RegistryBusinessDto?> FindAsync(string nui, CancellationToken ct = default)
    {
        string n = nui.Trim();
        // Only exactly nine ASCII digits pass, checked after trimming, so " 123456789 " is
        // accepted and the trimmed value is what gets sent. Anything else throws instead of
        // returning null, because a malformed number is a caller error rather than a directory
        // miss, and must not send the till to ARBK.
        if (n.Length != 9 || !n.All(char.IsAsciiDigit)) throw new ArgumentException("NUI ka 9 shifra.");
        // No cloud identity means nothing to call with, so this is treated like a miss and the
        // till goes straight to ARBK.
        if (DeviceId() is not { } deviceId) return null;

        try
        {
            // A short leash: going on forever here would not make the wait friendlier — it would make the fallback later.
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source ends the call at whichever comes first, the caller's token or six
            // seconds. Either kind of cancellation surfaces as TaskCanceledException and lands in
            // the catch below as "not reached".
            timeout.CancelAfter(TimeSpan.FromSeconds(6));
            CloudRegistryBusiness? h = await cloud.GetRegistryBusinessAsync(deviceId, n, timeout.Token);
            return h is null ? null : Dto(h);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or CloudApiException)
        {
            // Logged at information level because an unreachable directory is an expected path
            // with a working fallback, not a failure of the sale.
            logger.LogInformation("Registry directory not reached ({Reason}); the till goes to ARBK.", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns false both when the till has no cloud identity and when the cloud returns nothing.
    /// Unlike FindAsync, network errors and cancellation are not caught here, so they reach the
    /// caller.
    /// </summary>
    public async Task<bool> ContributeAsync(ContributeRegistryRequest r, CancellationToken ct = default)
    {
        // Without a device id there is no key to sign the call with, so the contribution is
        // skipped.
        if (DeviceId() is not { } deviceId) return false;
        return await cloud.ContributeRegistryBusinessAsync(deviceId,
            new CloudRegistryContribution(r.Nui, r.Name, r.TradeName, r.BusinessType, r.FiscalNumber, r.Address, r.Municipality, r.Place, r.Status,
                r.Source, r.Phone, r.Email, r.ContactPerson, r.Website, r.Activity), ct) is not null;
    }

    private static RegistryBusinessDto Dto(CloudRegistryBusiness x) => new(x.Nui, x.Name, x.TradeName, x.BusinessType,
        x.FiscalNumber, x.Address, x.Municipality, x.Place, x.Status, x.Source, x.CheckedAt, x.Stale,
        x.Phone, x.Email, x.ContactPerson, x.Website, x.Activity);
}
