using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelvoBex.Cloud;
using TelvoBex.Features.Modules;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Infrastructure.Signing;
using TelvoBex.Infrastructure.Time;

namespace TelvoBex.Application.Licensing;

/// <summary>
/// Whether this POS may issue receipts. OptiFisk is invite-only (backlog.md):
/// a POS must be activated and must keep verifying in. Issuance is blocked
/// outright when revoked or suspended, and when the cloud has not been
/// reachable for more than <see cref="GraceDays"/> days.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    // Most verifications are answered from the record kept in
    // <see cref="LocalDataDirectory.LicenseStatePath"/>; while the license is
    // active the cloud is asked every <see cref="CheckEvery"/> at most, or
    // every <see cref="AskNowEvery"/> when a receipt is about to be issued
    // (<c>now</c>).
    private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan AskNowEvery = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Static, so reads and writes of the single record file are serialized across all instances in
    /// this process.
    /// </summary>
    private static readonly object Gate = new();

    private static readonly ConcurrentDictionary<Guid, DateTimeOffset> LastAttempt = new();

    private readonly IFiscalKeyStore _keys;
    private readonly ICloudClient _cloud;
    private readonly IProductKeyPolicy _policy;
    private readonly ITelradorClock _clock;
    private readonly IDataAtRestProtector _protector;
    private readonly LocalDataDirectory _paths;
    private readonly IOptions<CloudOptions> _cloudOptions;
    private readonly ILogger<LicenseService> _logger;
    // Optional; when it is unregistered, module grants from the cloud are ignored.
    private readonly IModuleGrantStore? _modules;

    /// <summary>Days without a verified license before issuance is blocked.</summary>
    public const int GraceDays = 30;

    /// <summary>Days remaining before the warning line appears.</summary>
    public const int WarnDays = 7;

    public LicenseService(
        IFiscalKeyStore keys,
        ICloudClient cloud,
        IProductKeyPolicy policy,
        ITelradorClock clock,
        IDataAtRestProtector protector,
        LocalDataDirectory paths,
        IOptions<CloudOptions> cloudOptions,
        ILogger<LicenseService> logger,
        IModuleGrantStore? modules = null)
    {
        _keys = keys;
        _cloud = cloud;
        _policy = policy;
        _clock = clock;
        _protector = protector;
        _paths = paths;
        _cloudOptions = cloudOptions;
        _logger = logger;
        _modules = modules;
    }

    public LicenseStatus Evaluate()
    {
        // Without the policy or without a certificate, nothing is checked and issuance is allowed.
        if (!_policy.Required || !_keys.HasCertificate)
        {
            return new LicenseStatus(LicenseState.NotEnforced, true, null, null, null, null);
        }

        var metadata = _keys.ReadMetadata();
        // Both the device id and a non-blank API key are needed; a missing key blocks even when a
        // stored record exists.
        if (metadata?.CloudDeviceId is not { } deviceId
            || string.IsNullOrWhiteSpace(metadata.CloudDeviceApiKey))
        {
            return Blocked(
                LicenseState.Unverified,
                "Arka nuk është aktivizuar me çelës produkti. Aktivizojeni te Aktivizimi.",
                verified: null);
        }

        var stored = Read();
        // A record written for another device id counts as no record, so re-activating under a new
        // id needs a fresh cloud answer.
        if (stored is null || stored.DeviceId != deviceId)
        {
            return Blocked(
                LicenseState.Unverified,
                "Licenca e arkës nuk është verifikuar ende. Lidhuni me internet për ta verifikuar.",
                verified: null);
        }

        // State strings are compared case-sensitively. Any other value is treated as unverified.
        return stored.State switch
        {
            "active" => EvaluateActive(stored),
            "revoked" => Blocked(
                LicenseState.Revoked,
                "Kjo arka është çaktivizuar dhe nuk mund të lëshojë kuponë të rinj. Kontaktoni Pelrara.",
                stored.VerifiedAt),
            "suspended" => Blocked(
                LicenseState.Suspended,
                "Kjo arkë është pezulluar përkohësisht dhe nuk mund të lëshojë kuponë të rinj. Kontaktoni Pelrara.",
                stored.VerifiedAt),
            _ => Blocked(
                LicenseState.Unverified,
                "Licenca e arkës nuk është verifikuar ende. Lidhuni me internet për ta verifikuar.",
                verified: null),
        };
    }

    private LicenseStatus EvaluateActive(Stored stored)
    {
        var since = _clock.UtcNow - stored.VerifiedAt;
        // A clock more than five minutes behind the last verification is treated as zero elapsed
        // time, so winding the clock back cannot extend the grace period beyond 30 days from the
        // record.
        var skewed = since < -ClockTolerance;
        if (skewed) since = TimeSpan.Zero;

        var graceEnds = stored.VerifiedAt.AddDays(GraceDays);
        // Strictly greater: exactly 30 days since verification is still allowed.
        if (since > TimeSpan.FromDays(GraceDays))
        {
            return new LicenseStatus(
                LicenseState.OfflineExpired,
                Allowed: false,
                Message: $"Arka nuk është lidhur me serverin për më shumë se {GraceDays} ditë. Lidhuni me internet për të vazhduar kuponët e rinj.",
                LastVerifiedAt: stored.VerifiedAt,
                GraceEndsAt: graceEnds,
                DaysLeft: 0);
        }

        // Ceiling counts a partial day as a whole one, capped at GraceDays. Example: verified 23.5
        // days ago gives ceil(6.5) = 7, which triggers the warning. When the clock is skewed the
        // count starts from VerifiedAt, so it shows the full 30.
        var daysLeft = (int)Math.Min(
            GraceDays,
            Math.Ceiling((graceEnds - (skewed ? stored.VerifiedAt : _clock.UtcNow)).TotalDays));
        var message = skewed
            ? "Ora e kompjuterit është kthyer prapa. Lidhuni me internet që licenca të verifikohet përsëri."
            : daysLeft <= WarnDays ? $"Lidhuni me internet brenda {daysLeft} ditësh për të verifikuar licencën e arkës." : null;
        return new LicenseStatus(LicenseState.Active, Allowed: true, Message: message, stored.VerifiedAt, graceEnds, daysLeft);
    }

    public async Task<LicenseStatus> RefreshAsync(CancellationToken ct = default, bool now = false)
    {
        // Already barred — no need to hammer the cloud to reconfirm it.
        var before = Evaluate();

        // Revoked is final and is not re-asked. Suspended, unverified and offline-expired states
        // still reach the cloud, so they can recover.
        if (before.State is LicenseState.NotEnforced or LicenseState.Revoked
            || !_cloudOptions.Value.IsConfigured)
        {
            return before;
        }

        var metadata = _keys.ReadMetadata();
        if (metadata?.CloudDeviceId is not { } deviceId)
        {
            return before;
        }

        var at = _clock.UtcNow;
        // An active license is re-checked at its own cadence rather than on
        // every receipt. A receipt about to be issued asks sooner (30 seconds).
        if (before.State == LicenseState.Active && LastAttempt.TryGetValue(deviceId, out var lastTried)
            && at - lastTried < (now ? AskNowEvery : CheckEvery))
        {
            return before;
        }

        // Recorded before the call, so a failed or slow attempt also counts toward the interval.
        // The dictionary is static, so the interval is shared by every instance in the process.
        LastAttempt[deviceId] = at;

        try
        {
            var check = await _cloud.CheckLicenseAsync(deviceId, ct);
            // Only "suspended" is taken from the cloud's state; anything else
            // that answers successfully counts as active.
            var state = string.Equals(check.State, "suspended", StringComparison.OrdinalIgnoreCase)
                ? "suspended"
                : "active";
            // Written before the module grant is applied, so the verification is kept even if
            // Accept throws; that exception would then only be logged at debug.
            Write(new Stored(deviceId, state, at));

            // The module grant rides along with the verification.
            if (check.Modules is { } grant)
            {
                _modules?.Accept(grant);
            }

            if (state != "active")
            {
                _logger.LogWarning("OptiFisk suspended this POS.");
            }
        }
        catch (CloudApiException e) when (e.StatusCode == 401 && e.Code == "license_invalid")
        {
            // Deactivated or the business went away. Say so; do NOT fall back
            // on the grace period — this reply is a definitive answer.
            Write(new Stored(deviceId, "revoked", at));
            _logger.LogWarning("The cloud says this POS license is no longer valid (deactivated or business deleted). New receipts are blocked.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e)
        {
            // No coverage: keep the last recorded answer. Going offline never
            // blocks by itself until the grace period runs out.
            _logger.LogDebug(e, "License check skipped; keeping the last known state.");
        }

        // Re-evaluated from the stored record, so the result always reflects what was just
        // written.
        return Evaluate();
    }

    /// <summary>
    /// Reset the verification clock. Called when the cloud has just
    /// answered this POS personally — activation — so the grace period starts
    /// with the license.
    /// </summary>
    public void MarkActivated()
    {
        if (_keys.ReadMetadata()?.CloudDeviceId is not { } deviceId)
        {
            return;
        }

        Write(new Stored(deviceId, "active", _clock.UtcNow));
    }

    /// <summary>
    /// Uses only the local record, with no cloud call. Throws when issuance is not allowed.
    /// </summary>
    public void RequireAllowed()
    {
        var status = Evaluate();
        if (!status.Allowed)
        {
            throw new LicenseBlockedException(status);
        }
    }

    /// <summary>
    /// Blocked results never carry a grace end or a day count.
    /// </summary>
    private static LicenseStatus Blocked(LicenseState state, string message, DateTimeOffset? verified = null)
        => new(state, Allowed: false, message, verified, GraceEndsAt: null, DaysLeft: null);

    // ---- the stored record ------------------------------------------

    private sealed record Stored(Guid DeviceId, string State, DateTimeOffset VerifiedAt);

    private Stored? Read()
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(_paths.LicenseStatePath))
                {
                    return null;
                }

                // Surrounding whitespace is trimmed before decryption. A record that deserializes
                // to null is treated as missing.
                var json = _protector.UnprotectString(File.ReadAllText(_paths.LicenseStatePath).Trim());
                return JsonSerializer.Deserialize<Stored>(json);
            }
            catch (Exception e) when (e is JsonException or CryptographicException or FormatException or IOException)
            {
                // An unreadable record is the same as no record: issuance
                // stays blocked until the cloud has been reached.
                _logger.LogWarning(e, "License record is unreadable; the license must be verified again.");
                return null;
            }
        }
    }

    private void Write(Stored stored)
    {
        lock (Gate)
        {
            // The directory may not exist on first activation.
            Directory.CreateDirectory(_paths.DataDirectory);
            File.WriteAllText(_paths.LicenseStatePath, _protector.ProtectString(JsonSerializer.Serialize(stored)));
            // Failure to restrict permissions is left to TryLockFile; the write itself has already
            // happened.
            DataDirectoryPermissions.TryLockFile(_paths.LicenseStatePath, _logger);
        }
    }
}
