/*
 * Runs the first-time setup of a point-of-sale install. It validates the request and refuses if
 * setup or PKI onboarding has already finished. It then verifies and completes onboarding, creates
 * four operators with codes "00", "ATK", "01" and "02", records VAT registration, optionally seeds
 * demo articles and remembers the local profile. CompleteAsync wraps CompleteCoreAsync: argument,
 * invalid-operation and cancellation errors pass through unchanged, while any other error is
 * logged and rethrown with a user message built by FirstRunFailure. GetDefaults supplies prefill
 * values, SystemPins makes random six-digit PINs, and ProductKeyRefusals maps refusal codes to
 * messages.
 */
using System.Security.Authentication;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelvoBex.Application.Onboarding;
using TelvoBex.Atk;
using TelvoBex.Domain;
using TelvoBex.Hosting;
using TelvoBex.Infrastructure.Security;

namespace TelvoBex.Application.Setup;

/// <summary>
/// ValidateRequest checks only the ids, the two PINs, and VatNumber when IsVatPayer is set. Blank
/// names fall back to fixed labels, and a blank SupportPin or AtkPin gets a random six-digit PIN in
/// CompleteCoreAsync.
/// </summary>
public sealed record FirstRunRequest(
    ulong Nui,
    string FiscalizationNo,
    ulong BranchId,
    ulong PosId,
    ulong ApplicationId,
    string AdminPin,
    string OperatorPin,
    string? AdminName = null,
    string? OperatorName = null,
    bool SeedArticles = false,
    bool IsVatPayer = false,
    string? VatNumber = null,
    string? SupportPin = null,
    string? AtkPin = null);

/// <summary>
/// CompleteCoreAsync always returns "01" and "02" as the codes. RecoveryKey is whatever the
/// recovery key store returns as plaintext.
/// </summary>
public sealed record FirstRunResponse(
    string BusinessName,
    ulong Nui,
    ulong PosId,
    string AdminCode,
    string OperatorCode,
    string? RecoveryKey = null);

/// <summary>
/// MessageFor matches codes exactly against these constants. Any other code, such as "key_revoked",
/// returns the caller's fallback text unchanged.
/// </summary>
public static class ProductKeyRefusals
{
    public const string Malformed = "key_malformed";
    public const string Unknown = "key_unknown";
    public const string Used = "key_used";
    public const string Expired = "key_expired";
    public const string EnvironmentMismatch = "environment_mismatch";

    /// <summary>Mesazhi i shqipes për kodin e refuzimit; një <paramref name="fallback"/> i vjetër/i panjohur kalon pa ndryshim.</summary>
    public static string MessageFor(string code, string fallback) => code switch
    {
        Malformed => "Çelësi nuk ka formatin e duhur: 20 shkronja e shifra, p.sh. ABCDE-12345-FGHIJ-67890.",
        Unknown => "Ky çelës nuk ekziston. Kontrolloni se e keni shkruar saktë.",
        Used => "Ky çelës është përdorur tashmë për një arkë. Çdo çelës aktivizon vetëm një arkë: kërkoni një të ri nga DalroNix.",
        Expired => "Ky çelës ka skaduar. Kërkoni një çelës të ri nga DalroNix.",
        EnvironmentMismatch => "Ky çelës është për një ambient tjetër (Sandbox/Production). Përdorni çelësin e duhur.",
        _ => fallback
    };
}

/// <summary>
/// Because this derives from InvalidOperationException, CompleteAsync rethrows it as is. For NUI 1,
/// branch 2 and POS 3, the message reads "ATK atk_not_found: NUI=1 NUIB=2 AMEF=3".
/// </summary>
public sealed class AtkRegisterNotFoundException(ulong nui, ulong branchId, ulong posId)
    : InvalidOperationException($"ATK atk_not_found: NUI={nui} NUIB={branchId} AMEF={posId}")
{
    public const string Code = "atk_not_found";
    public ulong Nui { get; } = nui;
    public ulong BranchId { get; } = branchId;
    public ulong PosId { get; } = posId;
}

public sealed class FirstRunService(
    ISetupService setup,
    IOnboardingService onboarding,
    IDemoCatalogSeeder demoCatalog,
    IRecoveryKeyStore recoveryKeys,
    LocalProfileStore profiles,
    IOptions<DemoOptions> demo,
    IOptions<AtkOptions> atk,
    ILogger<FirstRunService> logger)
    : IFirstRunService
{
    public DemoDefaultsDto GetDefaults()
    {
        // The configured POS id goes through SuggestUnusedPosId, so the suggested default can
        // differ from the option value.
        var opts = demo.Value;
        return new DemoDefaultsDto(
            opts.ApplicationId,
            opts.Nui,
            opts.FiscalizationNo,
            opts.BranchId,
            profiles.SuggestUnusedPosId(opts.PosId),
            atk.Value.Environment.ToString());
    }

    /// <summary>
    /// ArgumentException from ValidateRequest and InvalidOperationException from the "already
    /// configured" checks reach the caller with their own text. Cancellation, including
    /// TaskCanceledException, which derives from OperationCanceledException, is never wrapped.
    /// </summary>
    public async Task<FirstRunResponse> CompleteAsync(FirstRunRequest request, CancellationToken ct = default)
    {
        try
        {
            return await CompleteCoreAsync(request, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ArgumentException)
        {
            throw;
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "First-run failed");
            // The original exception is kept as the inner exception so the log and the caller
            // still see the root cause.
            throw new InvalidOperationException(FirstRunFailure.UserMessage(ex), ex);
        }
    }

    private async Task<FirstRunResponse> CompleteCoreAsync(FirstRunRequest request, CancellationToken ct)
    {
        ValidateRequest(request);

        // Both "already done" checks run before any onboarding call, so a repeated first run fails
        // without contacting the remote service.
        var summary = await setup.GetSummaryAsync(ct);
        if (summary.IsReady)
            throw new InvalidOperationException("POS është konfiguruar. Hyni me një operator.");

        var status = onboarding.GetStatus();
        if (status.IsOnboarded)
            throw new InvalidOperationException("PKI onboarding është përfunduar. Shtoni operatorë te Konfigurimet → Operatorë.");

        logger.LogInformation(
            "First-run ATK TEST: NUI {Nui} branch {Branch} pos {Pos} application {App}",
            request.Nui, request.BranchId, request.PosId, request.ApplicationId);

        // FiscalizationNo is trimmed the same way for verify and complete. The business name and
        // verification code returned by verify feed straight into the complete request.
        var verify = await onboarding.VerifyAsync(new OnboardingVerifyRequest(
            request.Nui, request.FiscalizationNo.Trim(), request.BranchId, request.PosId, request.ApplicationId), ct);

        await onboarding.CompleteAsync(new OnboardingCompleteRequest(
            request.Nui,
            request.FiscalizationNo.Trim(),
            request.BranchId,
            request.PosId,
            request.ApplicationId,
            verify.BusinessName,
            verify.VerificationCode,
            "RKS",
            false), ct);

        // The business exists only after onboarding completes, and every operator below needs its
        // Id, so this lookup must stay after CompleteAsync.
        var business = await setup.GetBusinessAsync(ct) ?? throw new InvalidOperationException("Biznesi mungon pas PKI.");

        // A whitespace-only SupportPin counts as absent and gets a generated PIN. A supplied one
        // is trimmed.
        var supportPin = string.IsNullOrWhiteSpace(request.SupportPin) ? SystemPins.New() : request.SupportPin.Trim();
        await setup.CreateOperatorAsync(
            new UpsertOperatorRequest(business.Id, "00",
                "DalroNix", supportPin, "Administrator", true),
            null,
            ct);

        // The ATK operator follows the same rule: a blank AtkPin is replaced by a random six-digit
        // PIN.
        var atkPin = string.IsNullOrWhiteSpace(request.AtkPin) ? SystemPins.New() : request.AtkPin.Trim();
        await setup.CreateOperatorAsync(
            new UpsertOperatorRequest(business.Id, "ATK",
                "ATK", atkPin, "Atk", true),
            null,
            ct);

        // Admin and cashier are the business's default users, besides the support and ATK users.
        await setup.CreateOperatorAsync(
            new UpsertOperatorRequest(
                business.Id,
                "01",
                string.IsNullOrWhiteSpace(request.AdminName) ? "Admin i biznesit" : request.AdminName.Trim(),
                request.AdminPin,
                "Admin",
                true),
            null,
            ct);

        // Unlike the support and ATK PINs, the admin and cashier PINs are stored exactly as sent,
        // untrimmed; only the names are trimmed.
        await setup.CreateOperatorAsync(
            new UpsertOperatorRequest(
                business.Id,
                "02",
                string.IsNullOrWhiteSpace(request.OperatorName) ? "Kasier" : request.OperatorName.Trim(),
                request.OperatorPin,
                "Cashier",
                true),
            null,
            ct);

        // Customer-declared VAT registration data travels in the request.
        await setup.SetVatRegistrationAsync(request.IsVatPayer, request.VatNumber, ct);

        // The IsVatPayer flag is passed to the seeder along with the business id.
        if (request.SeedArticles)
            await demoCatalog.SeedAsync(business.Id, request.IsVatPayer, ct);

        // Best-effort: a failure writing the local profile metadata file must not roll back an otherwise-completed setup.
        try
        {
            profiles.RememberActive(request.Nui, request.PosId, verify.BusinessName);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not write local profile metadata.");
        }

        // The response reuses the business name from verification rather than re-reading the
        // stored business.
        return new FirstRunResponse(verify.BusinessName, request.Nui, request.PosId, "01", "02", recoveryKeys.ReadPlaintext());
    }

    /// <summary>
    /// A zero numeric id counts as missing. PIN length counts raw characters, so "123" fails while
    /// " 1234" passes.
    /// </summary>
    private static void ValidateRequest(FirstRunRequest request)
    {
        if (request.Nui == 0)
            throw new ArgumentException("NUI is required.");
        if (string.IsNullOrWhiteSpace(request.FiscalizationNo))
            throw new ArgumentException("FiscalizationNo is required.");
        if (request.BranchId == 0)
            throw new ArgumentException("BranchId is required.");
        if (request.PosId == 0)
            throw new ArgumentException("PosId is required.");
        if (request.ApplicationId == 0)
            throw new ArgumentException("ApplicationId is required.");
        if (string.IsNullOrWhiteSpace(request.AdminPin) || request.AdminPin.Length < 4)
            throw new ArgumentException("AdminPin must be at least 4 characters.");
        if (string.IsNullOrWhiteSpace(request.OperatorPin) || request.OperatorPin.Length < 4)
            throw new ArgumentException("OperatorPin must be at least 4 characters.");
        if (request.IsVatPayer && string.IsNullOrWhiteSpace(request.VatNumber))
            throw new ArgumentException(VatLetterRules.VatNumberRequiredMessage());
    }
}

internal static class SystemPins
{
    /// <summary>
    /// The upper bound is exclusive, so values run from 100000 to 999999 and always have six
    /// digits.
    /// </summary>
    public static string New() => RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
}

internal static class FirstRunFailure
{
    public static string UserMessage(Exception ex)
    {
        // The chain is walked from the outermost exception inward, and the first match wins. For
        // example, a CryptographicException wrapping an IOException yields the key message, not
        // the file message.
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            if (cur is CryptographicException)
                return "Nuk u krijua çelësi fiskal në këtë PC. Kontrollo antivirusin dhe lejet e dosjes DalroNix.";
            if (cur is IOException)
                return "Nuk u shkruan skedarët e POS. Kontrollo lejet / antivirusin.";
            // Network and TLS failures are described by AtkAvailability from the innermost
            // matching exception, not from the wrapper.
            if (cur is HttpRequestException or AuthenticationException)
                return AtkAvailability.Describe(cur);
        }
        // With no recognised exception in the chain, only the first line of the outer message is
        // kept. For "Timeout\r\ndetails", the result is "Timeout"; an empty or null message gives
        // a generic text pointing to the log file.
        var msg = (ex.Message ?? "").Trim();
        var cut = msg.IndexOfAny(['\r', '\n']);
        if (cut >= 0)
            msg = msg[..cut].Trim();
        return string.IsNullOrWhiteSpace(msg)
            ? "Regjistrimi te ATK dështoi. Shiko telvobex.log."
            : msg;
    }
}
