/*
 * Claims a demo POS number in the ATK test environment. ClaimAsync first checks the environment,
 * the number's range and the configured demo credentials, then rejects numbers already used by a
 * local device, operator code or profile. After that it either adds a cashier to the existing
 * business, when setup is ready or onboarding is done, or runs first-run to create a whole till
 * with admin and operator. Every "already used" outcome is raised as KeyNotFoundException with the
 * same message, whichever check detected it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelvoBex.Application.Onboarding;
using TelvoBex.Atk;
using TelvoBex.Domain.Entities;
using TelvoBex.Hosting;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Persistence;

namespace TelvoBex.Application.Setup;

/// <summary>Instant POS 0–999 claim; ATK PosID=N for the demo banner claim page.</summary>
public sealed class DemoClaimService(
    ISetupService setup,
    IFirstRunService firstRun,
    IOnboardingService onboarding,
    IDemoCatalogSeeder demoCatalog,
    LocalProfileStore profiles,
    TelradorDbContext db,
    IOptions<DemoOptions> demo,
    IOptions<AtkOptions> atk,
    ILogger<DemoClaimService> logger) : IDemoClaimService
{
    public async Task<DemoClaimResponse> ClaimAsync(
        DemoClaimRequest request,
        CancellationToken ct = default)
    {
        if (atk.Value.Environment != AtkEnvironment.Test)
            throw new InvalidOperationException("Demo është vetëm në ATK TEST.");

        var posId = request.PosId;
        if (!DemoClaimRules.IsInRange(posId))
            throw new ArgumentException($"PosId must be 0–{DemoClaimRules.MaxPosId}.");

        var d = demo.Value;
        if (d.Nui == 0 || string.IsNullOrWhiteSpace(d.FiscalizationNo) || d.BranchId == 0
            || d.ApplicationId == 0)
            throw new InvalidOperationException("Kredencialet demo nuk janë konfiguruar.");

        // Runs before the branch, so both the cashier path and the till path start from a number
        // unused locally.
        await EnsurePosIdFreeAsync(posId, ct);

        var setupReady = (await setup.GetSummaryAsync(ct)).IsReady;

        // With an existing business, only a cashier operator is created; no new till is
        // provisioned.
        if (setupReady || onboarding.GetStatus().IsOnboarded)
            return await AddDemoCashierAsync(posId, d, ct);

        // With no till yet, POS 0 is refused as already used instead of being provisioned.
        if (posId == 0)
            throw new KeyNotFoundException("PosId already used.");

        return await ProvisionTillAsync(posId, d, ct);
    }

    private async Task EnsurePosIdFreeAsync(ulong posId, CancellationToken ct)
    {
        var code = DemoClaimRules.OperatorCode(posId);
        // Three sources are checked: a device with this ATK PosId, an operator whose code equals
        // the decimal number (e.g. "42"), and a saved local profile.
        var deviceTaken = await db.PosDevices.AnyAsync(x => x.AtkPosId == posId, ct);
        var operatorTaken = await db.Operators.AnyAsync(x => x.Code == code, ct);
        var profileTaken = profiles.List().Any(p => p.PosId == posId);

        if (deviceTaken || operatorTaken || profileTaken)
            throw new KeyNotFoundException("PosId already used.");
    }

    private async Task<DemoClaimResponse> ProvisionTillAsync(
        ulong posId, DemoOptions d, CancellationToken ct)
    {
        var adminPin = NewPin();
        var operatorPin = NewPin();
        try
        {
            // The PINs generated above are what the response carries back as AdminPin and
            // OperatorPin.
            var res = await firstRun.CompleteAsync(new FirstRunRequest(
                Nui: d.Nui,
                FiscalizationNo: d.FiscalizationNo.Trim(),
                BranchId: d.BranchId,
                PosId: posId,
                ApplicationId: d.ApplicationId,
                AdminPin: adminPin,
                OperatorPin: operatorPin,
                AdminName: "Admin i biznesit",
                OperatorName: $"Demo {DemoClaimRules.OperatorCode(posId)}",
                SeedArticles: true), ct);

            return new DemoClaimResponse(
                res.BusinessName,
                res.Nui,
                BranchId: d.BranchId,
                PosId: res.PosId,
                ApplicationId: d.ApplicationId,
                OperatorCode: res.OperatorCode,
                OperatorPin: operatorPin,
                AdminCode: res.AdminCode,
                AdminPin: adminPin,
                RecoveryKey: res.RecoveryKey,
                TillCreated: true);
        }
        catch (InvalidOperationException ex) when (DemoClaimRules.IsTakenAtkError(ex.Message))
        {
            logger.LogInformation(ex, "Demo PosId {PosId} already used at ATK.", posId);
            throw new KeyNotFoundException("PosId already used.");
        }
    }

    private async Task<DemoClaimResponse> AddDemoCashierAsync(
        ulong posId, DemoOptions d, CancellationToken ct)
    {
        // The cashier path needs a business from an earlier first-run; without one the claim fails
        // instead of falling back to provisioning.
        var business = await setup.GetBusinessAsync(ct)
            ?? throw new InvalidOperationException("POS demo nuk ka biznes. Nisni first-run një herë.");

        var pin = NewPin();
        var code = DemoClaimRules.OperatorCode(posId);
        try
        {
            await setup.CreateOperatorAsync(new UpsertOperatorRequest(
                business.Id,
                code,
                $"Demo {code}",
                pin,
                Role: "Cashier",
                IsActive: true), null, ct);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("ekziston", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("already", StringComparison.OrdinalIgnoreCase))
        {
            throw new KeyNotFoundException("PosId already used.");
        }
        catch (DbUpdateException)
        {
            throw new KeyNotFoundException("PosId already used.");
        }

        // Catalog seeding runs only after the operator was created, so a rejected claim seeds
        // nothing.
        await demoCatalog.SeedAsync(business.Id, business.IsVatPayer, ct);

        return new DemoClaimResponse(
            business.Name,
            business.Nui,
            BranchId: d.BranchId,
            PosId: posId,
            ApplicationId: d.ApplicationId,
            OperatorCode: code,
            OperatorPin: pin,
            TillCreated: false);
    }

    /// <summary>
    /// The upper bound is exclusive, so PINs are always four digits from 1000 to 9999.
    /// </summary>
    private static string NewPin() =>
        System.Security.Cryptography.RandomNumberGenerator.GetInt32(1000, 10000)
            .ToString();
}
