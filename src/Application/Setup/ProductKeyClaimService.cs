using System.Security.Cryptography;
using TelvoBex.Application.Onboarding;
using TelvoBex.Cloud;
using TelvoBex.Hosting;
using TelvoBex.Infrastructure.Signing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TelvoBex.Application.Setup;

/// <summary>
/// Turns the product key a business receives into a ready agent: it redeems the key (or
/// reuses the identity from an earlier attempt), fills in the registration form, and runs
/// the first-run setup. No second code is typed.
/// </summary>
public sealed partial class ProductKeyClaimService : IProductKeyClaimService
{
    private readonly IOnboardingService _onboarding;
    private readonly IFirstRunService _firstRun;
    private readonly ISetupService _setup;
    private readonly IFiscalKeyStore _keys;
    private readonly IRecoveryKeyEmailOutbox _recoveryEmail;
    private readonly IOptions<DemoOptions> _options;
    private readonly ILogger<ProductKeyClaimService> _logger;

    public ProductKeyClaimService(
        IOnboardingService onboarding,
        IFirstRunService firstRun,
        ISetupService setup,
        IFiscalKeyStore keys,
        IRecoveryKeyEmailOutbox recoveryEmail,
        IOptions<DemoOptions> options,
        ILogger<ProductKeyClaimService> logger)
    {
        _onboarding = onboarding;
        _firstRun = firstRun;
        _setup = setup;
        _keys = keys;
        _recoveryEmail = recoveryEmail;
        _options = options;
        _logger = logger;
    }

    public async Task<ProductKeyClaimResponse> ClaimAsync(ProductKeyClaimRequest request, CancellationToken ct = default)
    {
        // A blank or whitespace key is refused before anything is read or redeemed, so nothing is
        // touched on empty input.
        if (string.IsNullOrWhiteSpace(request.ProductKey))
        {
            throw new ArgumentException("Shkruani çelësin e produktit.");
        }

        var summary = await _setup.GetSummaryAsync(ct);
        // Either signal blocks a second claim; a half-set-up agent counts as configured, so this
        // never overwrites an existing identity.
        if (summary.IsReady || _onboarding.GetStatus().IsOnboarded)
        {
            throw new InvalidOperationException("Kjo arkë është tashmë e konfiguruar.");
        }

        var identity = await RedeemOrReuseAsync(request, ct);

        // The cloud returns the application identity when it has one; otherwise the
        // configured one is used.
        var applicationId = identity.ApplicationId ?? _options.Value.ApplicationId;

        // Both PINs are made here and returned only in the response, so the caller must show them
        // now.
        var adminPin = NewPin();
        var operatorPin = NewPin();

        // The fiscalization number is trimmed before first-run; the other identity fields pass
        // through as the cloud gave them.
        var result = await _firstRun.CompleteAsync(new FirstRunRequest(
                Nui: identity.Nui,
                FiscalizationNo: identity.FiscalizationNo.Trim(),
                BranchId: identity.BranchId,
                PosId: identity.PosId,
                ApplicationId: applicationId,
                AdminPin: adminPin,
                OperatorPin: operatorPin,
                AdminName: "Admin i biznesit",
                OperatorName: "Kasier",
                IsVatPayer: identity.IsVatPayer,
                VatNumber: identity.VatNumber,
                SupportPin: identity.SupportPin,
                AtkPin: identity.AtkPin),
            ct);

        // This runs after first-run has committed, so its outcome cannot roll the setup back.
        var recoveryEmailStatus = await EmailRecoveryKeyAsync(identity.CloudDeviceId, ct);

        return new ProductKeyClaimResponse(
            BusinessName: result.BusinessName,
            Nui: result.Nui,
            BranchId: identity.BranchId,
            PosId: result.PosId,
            ApplicationId: applicationId,
            OperatorCode: result.OperatorCode,
            OperatorPin: operatorPin,
            AdminCode: result.AdminCode,
            AdminPin: adminPin,
            RecoveryKey: result.RecoveryKey,
            RecoveryKeyEmail: recoveryEmailStatus);
    }

    /// <summary>
    /// Sends the recovery key through the outbox, which mails it via the cloud or queues it;
    /// a failure never unwinds the setup, it just says so.
    /// </summary>
    private async Task<string> EmailRecoveryKeyAsync(Guid deviceId, CancellationToken ct)
    {
        // Any exception from the outbox becomes the "failed" status, so ClaimAsync still returns
        // the PINs and recovery key.
        try
        {
            return await _recoveryEmail.SendOrQueueAsync(deviceId, ct);
        }
        catch (Exception exception)
        {
            // Neither sent nor queued; reported, not fatal.
            _logger.LogWarning(exception, "Could not email or queue the recovery key.");
            // Same string as the outbox's own failed status, so callers see one value for both
            // paths.
            return "failed";
        }
    }

    /// <summary>A 4-digit PIN.</summary>
    private static string NewPin() => RandomNumberGenerator.GetInt32(1000, 10000).ToString();
}
