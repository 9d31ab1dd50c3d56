using System.Net;
using Microsoft.Extensions.Logging;
using TelvoBex.Cloud;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Infrastructure.Signing;

namespace TelvoBex.Application.Licensing;

public sealed record ReactivationResult(bool Ok, string BusinessName, string State);

/// <summary>
/// Carries a machine-readable code and an HTTP status so the endpoint can reply precisely without
/// parsing the message.
/// </summary>
public sealed class ReactivationException : Exception
{
    public ReactivationException(string message, string code, int statusCode) : base(message)
    {
        Code = code;
        StatusCode = statusCode;
    }

    public string Code { get; }
    public int StatusCode { get; }
}

/// <summary>
/// Re-opens a till whose licence was revoked by redeeming a product key at the cloud. Only a
/// till whose licence is <see cref="LicenseState.Revoked"/> may reactivate; the redeemed key
/// must match this till's NUI/branch/POS exactly. The device key is renewed in place - the
/// PKI certificate is untouched.
/// </summary>
public sealed class LicenseReactivationService : ILicenseReactivationService
{
    /// <summary>Machine code for "this till was never revoked" - lets the UI give a precise
    /// message instead of a raw cloud error.</summary>
    public const string NotRevokedCode = "not_revoked";
    public const string MismatchCode = "register_mismatch";
    private const string LimitKey = "license-reactivate";

    private readonly ILicenseService _license;
    private readonly ICloudClient _cloud;
    private readonly IFiscalKeyStore _keys;
    private readonly AttemptLimiter _limiter;
    private readonly ILogger<LicenseReactivationService> _logger;

    public LicenseReactivationService(
        ILicenseService license,
        ICloudClient cloud,
        IFiscalKeyStore keys,
        AttemptLimiter limiter,
        ILogger<LicenseReactivationService> logger)
    {
        _license = license;
        _cloud = cloud;
        _keys = keys;
        _limiter = limiter;
        _logger = logger;
    }

    public async Task<ReactivationResult> ReactivateAsync(string productKey, CancellationToken ct = default)
    {
        // The revoked-state check comes before the empty-key check, so a register that is not
        // revoked always gets NotRevokedCode whatever key was typed.
        if (_license.Evaluate().State != LicenseState.Revoked)
            throw new ReactivationException(
                "Arka nuk është çaktivizuar.", NotRevokedCode, (int)HttpStatusCode.Conflict);
        if (string.IsNullOrWhiteSpace(productKey))
            throw new ArgumentException("Shkruani çelësin e produktit.");
        if (!_cloud.IsEnabled)
            throw new ReactivationException(
                "Lidhja me serverin është e çaktivizuar. Kontaktoni DalroNix.",
                "cloud_disabled", (int)HttpStatusCode.Conflict);

        // Paced like activation: a locked-out confirmation screen says so instead of
        // bouncing off the global 429.
        if (_limiter.LockedFor(LimitKey) is { } locked)
            throw new ReactivationException(
                AttemptLimiter.Message(locked), "too_many_attempts", (int)HttpStatusCode.TooManyRequests);

        CloudDeviceLink link;
        try
        {
            link = await _cloud.RedeemAsync(productKey.Trim(), null, ct);
        }
        catch (CloudApiException ex) when (ex.IsRejection)
        {
            _limiter.Failure(LimitKey);
            _logger.LogError("Reactivation refused by the cloud: {Code} {Message}", ex.Code ?? "-", ex.Message);
            throw new ReactivationException(
                Setup.ProductKeyRefusals.MessageFor(ex.Code, ex.Message),
                ex.Code ?? "refused", (int)HttpStatusCode.BadRequest);
        }

        var meta = _keys.ReadMetadata();
        // At this point the cloud has already consumed the key, so a mismatch both counts as a
        // failure and tells the user to ask for a new key.
        if (meta is null || meta.Nui != link.Nui || meta.BranchId != link.AtkBranchId || meta.PosId != link.AtkPosId)
        {
            _limiter.Failure(LimitKey);
            _logger.LogError(
                "Reactivation refused: the key is for NUI {Nui} branch {Branch} POS {Pos}, not this register.",
                link.Nui, link.AtkBranchId, link.AtkPosId);
            throw new ReactivationException(
                "Ky çelës është për një biznes ose arkë tjetër. Nuk u ndryshua asgjë në këtë arkë. Çelësi u përdor; kërkoni një të ri.",
                MismatchCode, (int)HttpStatusCode.BadRequest);
        }

        // A missing device key does not count against the limiter, unlike a rejection or a
        // mismatch.
        if (string.IsNullOrWhiteSpace(link.DeviceApiKey))
            throw new ReactivationException(
                "Serveri nuk dha çelës arke. Kërkoni një çelës të ri nga DalroNix.",
                "no_device_key", (int)HttpStatusCode.BadGateway);

        // Renew the device identity in place; keep the original onboarding and cash-register
        // identity. Never touch the PKI certificate.
        _keys.SaveMetadata(meta with
        {
            CloudDeviceId = link.DeviceId,
            CloudBusinessId = link.BusinessId,
            CloudDeviceApiKey = link.DeviceApiKey,
            CloudCatalogRole = link.CatalogRole,
            CloudDataConsent = false,
            CouponCounterResume = link.CouponCounterResume
        });
        _limiter.Success(LimitKey);
        // A revoked till is activated by definition - never any grace.
        _license.MarkActivated();
        // Refreshes straight after marking activated so that the returned state reflects the
        // renewed link.
        var status = await _license.RefreshAsync(ct, true);
        _logger.LogWarning(
            "The revoked till was reactivated with a new product key.");
        return new ReactivationResult(true, link.BusinessName, status.State.ToString());
    }
}
