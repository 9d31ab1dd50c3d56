using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelvoBex.Application.Cloud;
using TelvoBex.Application.Licensing;
using TelvoBex.Atk;
using TelvoBex.Atk.Models;
using TelvoBex.Cloud;
using TelvoBex.Domain.Entities;
using TelvoBex.Hosting;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Infrastructure.Signing;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Application.Onboarding;

/// <summary>
/// Drives register setup end to end: verify with ATK, create or reuse the signing key, get the
/// certificate signed, write identity metadata, attach any staged cloud link and mirror the
/// identity into the local database.
/// </summary>
public sealed class OnboardingService : IOnboardingService
{
    private readonly IAtkClient _atk;
    private readonly IFiscalKeyStore _keys;
    private readonly ITelradorClock _clock;
    private readonly TelradorDbContext _db;
    private readonly ICloudClient _cloud;
    private readonly ICloudDeviceSyncService _cloudSync;
    private readonly IOptions<CloudOptions> _cloudOptions;
    private readonly IProductKeyPolicy _productKey;
    private readonly ILicenseService _license;
    private readonly IOptions<TaxpayerHeaderOptions> _taxpayer;
    private readonly ILogger<OnboardingService> _logger;
    private readonly IRecoveryKeyStore? _recoveryKeys;

    public OnboardingService(
        IAtkClient atk,
        IFiscalKeyStore keys,
        ITelradorClock clock,
        TelradorDbContext db,
        ICloudClient cloud,
        ICloudDeviceSyncService cloudSync,
        IOptions<CloudOptions> cloudOptions,
        IProductKeyPolicy productKey,
        ILicenseService license,
        IOptions<TaxpayerHeaderOptions> taxpayer,
        ILogger<OnboardingService> logger,
        IRecoveryKeyStore? recoveryKeys = null)
    {
        _atk = atk;
        _keys = keys;
        _clock = clock;
        _db = db;
        _cloud = cloud;
        _cloudSync = cloudSync;
        _cloudOptions = cloudOptions;
        _productKey = productKey;
        _license = license;
        _taxpayer = taxpayer;
        _logger = logger;
        _recoveryKeys = recoveryKeys;
    }

    /// <summary>
    /// Reports what is on disk. IsOnboarded needs the key, the certificate and metadata together,
    /// so a half-finished setup shows as not onboarded.
    /// </summary>
    public OnboardingStatusDto GetStatus()
    {
        var meta = _keys.ReadMetadata();
        var certExpiresAtUtc = CertificateNotAfter();
        return new OnboardingStatusDto(
            HasPrivateKey: _keys.HasPrivateKey,
            HasCertificate: _keys.HasCertificate,
            IsOnboarded: _keys.HasPrivateKey && _keys.HasCertificate && meta is not null,
            PrivateKeyPath: _keys.PrivateKeyPath,
            CertificatePath: _keys.CertificatePath,
            AtkEnvironment: meta?.AtkEnvironment,
            Nui: meta?.Nui,
            BranchId: meta?.BranchId,
            PosId: meta?.PosId,
            ApplicationId: meta?.ApplicationId,
            BusinessName: meta?.BusinessName,
            OnboardedAtUtc: meta?.OnboardedAtUtc,
            CloudDeviceId: meta?.CloudDeviceId,
            CloudEnabled: _cloudOptions.Value.IsConfigured,
            ProductKeyRequired: _productKey.Required,
            ProductKeyRedeemed: _keys.ReadPendingCloudLink() is not null,
            CloudLinked: !string.IsNullOrWhiteSpace(meta?.CloudDeviceApiKey),
            RecoveryKeyPlaintextOnDisk: _recoveryKeys?.InstallBackupExists == true,
            CertificateNotAfterUtc: certExpiresAtUtc,
            CertificateDaysLeft: certExpiresAtUtc is { } expiry
                ? (int)Math.Floor((expiry - _clock.UtcNow).TotalDays)
                : null);
    }

    /// <summary>
    /// Returns null both when no certificate is stored and when the stored PEM does not parse, so a
    /// status read never throws because of a bad certificate file.
    /// </summary>
    private DateTimeOffset? CertificateNotAfter()
    {
        try
        {
            var pem = _keys.ReadCertificatePem();
            if (string.IsNullOrWhiteSpace(pem)) return null;
            using var cert = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(pem.AsSpan());
            // NotAfter comes back as local time, so it is converted to UTC before the zero offset
            // is attached; the expiry-day count relies on this.
            return new DateTimeOffset(cert.NotAfter.ToUniversalTime(), TimeSpan.Zero);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "ATK certificate could not be parsed for its expiry.");
            return null;
        }
    }

    /// <summary>
    /// Claims a one-time activation token from cloud-api and stores its NUI as a PENDING link; it is
    /// attached when onboarding completes for that same NUI.
    /// </summary>
    public async Task<OnboardingFromTokenResponse> FromTokenAsync(
        OnboardingFromTokenRequest request,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(request.Token))
            throw new ArgumentException("Token is required.");
        if (!_cloud.IsEnabled)
            throw new InvalidOperationException("Cloud is disabled. Set Cloud:Enabled to redeem a token.");

        var link = await _cloud.RedeemAsync(request.Token.Trim(), request.Label, ct);
        if (string.IsNullOrWhiteSpace(link.DeviceApiKey))
            throw new InvalidOperationException("Cloud did not issue a device key. Ask for a new activation token.");

        // Stage; never write the live certificate metadata before this NUI's PKI exists.
        _keys.SavePendingCloudLink(new PendingCloudLink(
            link.DeviceId, link.BusinessId, link.Nui, link.AtkBranchId, link.AtkPosId, link.DeviceApiKey, link.CatalogRole,
            link.FiscalizationNo, link.ApplicationId, link.BusinessName, link.IsVatPayer ?? false,
            link.VatNumber, link.SupportPin, link.AtkPin, link.CouponCounterResume,
            link.Address, link.City, link.Phone));

        return new OnboardingFromTokenResponse(link.DeviceId, link.Nui, link.FiscalizationNo, link.AtkBranchId, link.AtkPosId, link.ApplicationId, link.BusinessName, link.IsVatPayer ?? false, link.VatNumber, link.SupportPin, link.AtkPin);
    }

    /// <summary>A product key is mandatory before any setup step; a re-run for an
    /// already-registered register stays allowed so a lost certificate can be redone.</summary>
    private void EnsureProductKey(ulong nui, ulong branchId, ulong posId)
    {
        if (!_productKey.Required) return;
        var pending = _keys.ReadPendingCloudLink();
        // A staged link for exactly this NUI, branch and POS counts as the product key having been
        // given.
        if (pending is not null && pending.Nui == nui && pending.AtkBranchId == branchId && pending.AtkPosId == posId) return;
        var meta = _keys.ReadMetadata();
        // A register that is already linked to the cloud and not revoked may re-run setup without
        // a new key, for example to redo a lost certificate. A revoked register has to go through
        // reactivation instead.
        if (meta is not null
            && meta.Nui == nui && meta.BranchId == branchId && meta.PosId == posId
            && !string.IsNullOrWhiteSpace(meta.CloudDeviceApiKey)
            && _license.Evaluate().State != LicenseState.Revoked)
        {
            return;
        }
        throw new Licensing.ProductKeyRequiredException();
    }

    /// <summary>
    /// Attaches a staged cloud link as metadata. The staged link carries the NUI it was issued for,
    /// so onboarding a different NUI can never inherit another business's cloud link.
    /// </summary>
    private void AttachPendingCloudLink(OnboardingCompleteRequest request)
    {
        var pending = _keys.ReadPendingCloudLink();
        if (pending is null) return;
        // All three of NUI, branch and POS must match. On a mismatch the staged link is left
        // staged and nothing is attached.
        if (pending.Nui != request.Nui || pending.AtkPosId != request.PosId || pending.AtkBranchId != request.BranchId)
        {
            _logger.LogWarning(
                "Pending cloud link is for NUI {Nui} POS {Pos}, not for this onboarding (NUI {ReqNui} POS {ReqPos}); not attached.",
                pending.Nui, pending.AtkPosId, request.Nui, request.PosId);
            return;
        }
        var meta = _keys.ReadMetadata();
        // When metadata is missing the pending link is kept rather than cleared, so a later
        // successful run can still attach it.
        if (meta is null) return;   // identity metadata not written; cannot attach yet
        _keys.SaveMetadata(meta with
        {
            CloudDeviceId = pending.DeviceId,
            CloudBusinessId = pending.BusinessId,
            CloudDeviceApiKey = pending.DeviceApiKey,
            CloudCatalogRole = pending.CatalogRole,
            CloudDataConsent = false,
            CouponCounterResume = pending.CouponCounterResume
        });
        // The staged link is cleared only after the metadata holding its device key has been
        // saved. If the save throws, the link stays staged.
        _keys.ClearPendingCloudLink();
        // A real, complete PKI plus a fresh cloud link is this register activating.
        _license.MarkActivated();
    }

    /// <summary>
    /// Live ATK verify (spec §4.3) — returns ATK's verification_code the operator types into signcsr.
    /// </summary>
    public async Task<OnboardingVerifyResponse> VerifyAsync(
        OnboardingVerifyRequest request,
        CancellationToken ct = default)
    {
        ValidateCredentials(request.Nui, request.FiscalizationNo, request.BranchId, request.PosId, request.ApplicationId);
        EnsureProductKey(request.Nui, request.BranchId, request.PosId);

        var atk = await _atk.VerifyAsync(
            (long)request.Nui,
            new AtkVerifyRequest
            {
                FiscalizationNo = request.FiscalizationNo.Trim(),
                PosId = (long)request.PosId,
                BranchId = (long)request.BranchId,
                ApplicationId = (long)request.ApplicationId
            },
            ct);
        // A 404 gets its own exception so the caller can tell "no such register at ATK" apart from
        // other verify failures.
        if (!atk.Ok && atk.StatusCode == 404)
        {
            // ATK "resource_not_found": no portal registration matches this NUI + branch + POS.
            _logger.LogWarning(
                "ATK verify answered 404 for NUI {Nui} branch {Branch} POS {Pos}: {Error}",
                request.Nui, request.BranchId, request.PosId, atk.Error);
            throw new Setup.AtkRegisterNotFoundException(request.Nui, request.BranchId, request.PosId);
        }
        if (!atk.Ok || atk.Data is null)
            throw new InvalidOperationException(atk.Error ?? "ATK verify failed.");

        var businessName = atk.Data.BusinessName?.Trim();
        if (string.IsNullOrWhiteSpace(businessName))
            throw new InvalidOperationException("ATK verify did not return business_name.");

        // ATK may send the code as a string or as a number; both come out as the same text.
        var verificationCode = NormalizeVerificationCode(atk.Data.VerificationCode);
        if (string.IsNullOrWhiteSpace(verificationCode))
            throw new InvalidOperationException("ATK verify did not return verification_code.");

        return new OnboardingVerifyResponse(businessName, verificationCode);
    }

    /// <summary>
    /// Generates/reuses EC key and submits CSR to ATK (spec §4.4).
    /// </summary>
    public async Task<OnboardingCompleteResponse> CompleteAsync(
        OnboardingCompleteRequest request,
        CancellationToken ct = default)
    {
        ValidateCredentials(request.Nui, request.FiscalizationNo, request.BranchId, request.PosId, request.ApplicationId);
        EnsureProductKey(request.Nui, request.BranchId, request.PosId);

        if (string.IsNullOrWhiteSpace(request.BusinessName))
            throw new ArgumentException("BusinessName is required.");

        if (string.IsNullOrWhiteSpace(request.VerificationCode))
            throw new ArgumentException("VerificationCode is required.");

        // An empty country falls back to "RKS". Any other value is upper-cased, so "rks" and "RKS"
        // produce the same CSR.
        var country = string.IsNullOrWhiteSpace(request.Country)
            ? "RKS"
            : request.Country.Trim().ToUpperInvariant();

        var keyGenerated = false;
        // The existing key is reused unless one is forced or none exists. A new key is saved only
        // once ATK has signed its certificate, so a failed signcsr keeps the old key with its
        // certificate.
        string? newKeyPem = null;
        if (request.ForceNewKey || !_keys.HasPrivateKey)
        {
            using var newKey = FiscalPki.CreatePrivateKey();
            newKeyPem = newKey.ExportPkcs8PrivateKeyPem();
            keyGenerated = true;
        }

        var privateKeyPem = newKeyPem ?? _keys.ReadPrivateKeyPem();
        var csrPem = FiscalPki.CreateCsrPemFromPemKey(
            privateKeyPem,
            country,
            request.Nui,
            request.PosId,
            request.BranchId,
            request.BusinessName.Trim());

        var signCsr = await _atk.SignCsrAsync(
            new AtkSignCsrRequest
            {
                BusinessName = request.BusinessName.Trim(),
                BusinessId = (long)request.Nui,
                BranchId = (long)request.BranchId,
                VerificationCode = request.VerificationCode.Trim(),
                PosId = (long)request.PosId,
                ApplicationId = (long)request.ApplicationId,
                Csr = csrPem
            },
            ct);

        if (!signCsr.Ok)
            throw new InvalidOperationException(signCsr.Error ?? "ATK signcsr failed.");

        var certificatePem = signCsr.Data?.SignedCertificate?.Trim();
        if (string.IsNullOrWhiteSpace(certificatePem))
            throw new InvalidOperationException("ATK signcsr did not return signed_certificate.");

        // The key and certificate are saved before metadata. A failure after this point leaves the
        // new certificate with the previous metadata.
        if (newKeyPem is not null)
            _keys.SavePrivateKeyPem(newKeyPem);
        _keys.SaveCertificatePem(certificatePem);

        var onboardedAt = _clock.UtcNow;
        // Keep ATK environment in lockstep with the locally active AtkClient; otherwise
        // post-onboarding submissions (sales, reports, eFature) would still be routed to Dev
        // even after ATK issued a Prod certificate.
        var env = _atk.Environment.ToString();
        var existing = _keys.ReadMetadata();
        // Branch is not part of this check, so the same NUI and POS under a different branch keeps
        // the cloud link.
        var sameIdentity = existing is not null
                           && existing.Nui == request.Nui
                           && existing.PosId == request.PosId;
        _keys.SaveMetadata(new PkiMetadata(
            Nui: request.Nui,
            BranchId: request.BranchId,
            PosId: request.PosId,
            ApplicationId: request.ApplicationId,
            BusinessName: request.BusinessName.Trim(),
            Country: country,
            OnboardedAtUtc: onboardedAt,
            AtkEnvironment: env,
            // Cloud link survives re-onboarding the same POS; it is cleared only if the
            // identity actually moved to a different POS (key-only switch).
            CloudDeviceId: sameIdentity ? existing!.CloudDeviceId : null,
            CloudBusinessId: sameIdentity ? existing!.CloudBusinessId : null,
            CloudDeviceApiKey: sameIdentity ? existing!.CloudDeviceApiKey : null,
            CloudCatalogRole: sameIdentity ? existing!.CloudCatalogRole : null,
            CloudDataConsent: sameIdentity ? existing!.CloudDataConsent : null));

        // Attaches a cloud link staged earlier from an activation token (no-op when none was staged).
        var stagedLink = _keys.ReadPendingCloudLink();
        // This must run after SaveMetadata above, because it rewrites that metadata. Run earlier,
        // it would find no metadata or have its cloud fields overwritten.
        AttachPendingCloudLink(request);

        // Keep SQLite Business/Branch/PosDevice in sync with ATK identity even on re-onboarding
        // (e.g. switching to a different POS) so reports and invoices use current ApplicationId.
        await SyncLocalSetupAsync(request, ct);

        // The coupon header's address/phone come from the activation token.
        if (stagedLink is not null && stagedLink.Nui == request.Nui)
            await CouponHeaderAligner.ApplyContactAsync(_db, stagedLink.Address, stagedLink.City, stagedLink.Phone, ct);

        // The audit row is written by the final SaveChangesAsync, together with the business and
        // branch name changes from the sync.
        _db.AuditLogs.Add(new AuditLog
        {
            Action = "Pki.Onboarded",
            EntityType = "PKI",
            EntityId = request.Nui.ToString(),
            Details = $"{request.BusinessName}|pos={request.PosId}|branch={request.BranchId}",
            At = onboardedAt
        });
        await _db.SaveChangesAsync(ct);

        // Prompt a certificate-bearing device report straight after onboarding (spec §2.4);
        // the hourly reporter retries on cloud failure.
        try { await _cloudSync.ReportAsync(ct); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PKI completed but cloud-api was not reachable. Heartbeat will retry.");
        }

        return new OnboardingCompleteResponse(
            request.BusinessName.Trim(),
            _keys.CertificatePath,
            _keys.PrivateKeyPath,
            keyGenerated,
            onboardedAt);
    }

    /// <summary>
    /// Keeps a single business row: the lowest-Id business is reused and renamed, never duplicated.
    /// Branch and POS rows are looked up by their ATK ids under that business.
    /// </summary>
    private async Task SyncLocalSetupAsync(OnboardingCompleteRequest request, CancellationToken ct)
    {
        var business = await _db.Businesses
            .OrderBy(x => x.Id)
            .FirstOrDefaultAsync(ct);
        if (business is null)
        {
            business = new Business
            {
                Nui = request.Nui,
                Name = request.BusinessName.Trim(),
                Address = string.Empty,
                City = string.Empty
            };
            _db.Businesses.Add(business);
            // Saved straight away so that business.Id is assigned before the branch below
            // references it; the same applies to the branch save further down.
            await _db.SaveChangesAsync(ct);
        }
        else
        {
            business.Nui = request.Nui;
            business.Name = request.BusinessName.Trim();
        }

        var branch = await _db.Branches
            .FirstOrDefaultAsync(x => x.BusinessId == business.Id && x.AtkBranchId == request.BranchId, ct);
        if (branch is null)
        {
            branch = new Branch
            {
                BusinessId = business.Id,
                AtkBranchId = request.BranchId,
                Name = request.BusinessName.Trim(),
                Address = business.Address,
                City = business.City,
                Phone = business.Phone
            };
            _db.Branches.Add(branch);
            await _db.SaveChangesAsync(ct);
        }
        else if (CouponHeaderAligner.IsDummyUnitName(branch.Name, branch.AtkBranchId))
        {
            branch.Name = request.BusinessName.Trim();
        }

        var pos = await _db.PosDevices
            .FirstOrDefaultAsync(x => x.BranchId == branch.Id && x.AtkPosId == request.PosId, ct);
        if (pos is null)
        {
            pos = new PosDevice
            {
                BranchId = branch.Id,
                AtkPosId = request.PosId,
                ApplicationId = request.ApplicationId,
                Label = $"POS-{request.PosId}",
                TelradorIdentifier = $"{request.BranchId}-{request.Nui}-{request.PosId}"
            };
            _db.PosDevices.Add(pos);
        }
        else
        {
            pos.ApplicationId = request.ApplicationId;
            pos.TelradorIdentifier = $"{request.BranchId}-{request.Nui}-{request.PosId}";
        }

        await _db.SaveChangesAsync(ct);

        // Runs after the POS is saved, so the header is aligned against the final business, branch
        // and POS rows.
        await CouponHeaderAligner.ApplyAsync(_db, _keys, _taxpayer.Value, ct);
    }

    /// <summary>
    /// ATK requires NUI, fiscalization number, branch, POS and application id to be present.
    /// Validation is deliberately local and side-effect free, so invalid input never
    /// creates or replaces signing material.
    /// </summary>
    private static void ValidateCredentials(ulong nui, string fiscalizationNo, ulong branchId, ulong posId, ulong applicationId)
    {
        // Zero stands for a missing id, since these arrive as unsigned numbers with no null form.
        if (nui == 0) throw new ArgumentException("Nui is required.");
        if (string.IsNullOrWhiteSpace(fiscalizationNo)) throw new ArgumentException("FiscalizationNo is required.");
        if (branchId == 0) throw new ArgumentException("BranchId is required.");
        if (posId == 0) throw new ArgumentException("PosId is required.");
        if (applicationId == 0) throw new ArgumentException("ApplicationId is required.");
    }

    private static string NormalizeVerificationCode(JsonElement? element)
    {
        if (element is null || element.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return string.Empty;

        return element.Value.ValueKind switch
        {
            JsonValueKind.String => element.Value.GetString()?.Trim() ?? string.Empty,
            JsonValueKind.Number => element.Value.ToString(),
            _ => element.Value.ToString()
        };
    }
}
