using Microsoft.Extensions.DependencyInjection.Extensions;
using TelvoBex.Application.Backup;
using TelvoBex.Application.Cloud;
using TelvoBex.Application.Email;
using TelvoBex.Application.Integrity;
using TelvoBex.Application.Ledger;
using TelvoBex.Application.Licensing;
using TelvoBex.Application.Onboarding;
using TelvoBex.Application.Outages;
using TelvoBex.Application.Outbox;
using TelvoBex.Application.Setup;
using TelvoBex.Application.Time;
using TelvoBex.Cloud;
using TelvoBex.Features.Modules;
using TelvoBex.Features.Ocr;
using TelvoBex.Hosting;
using TelvoBex.Infrastructure.Export;
using TelvoBex.Infrastructure.Signing;

namespace TelvoBex.Features.Accounting;

/// <summary>Refusing replacements for every fiscal/cloud service in the Profile_Accounting build.</summary>
public static class ProfileServices
{
    /// <summary>
    /// Runs once against the finished registrations; every replacement removes all earlier
    /// registrations of the type first, so it must run after the fiscal services are added or they
    /// would come back.
    /// </summary>
    public static void Apply(IServiceCollection services, AgentProfile profile)
    {
        // The full build keeps every registration unchanged.
        if (profile.IsFull) return;
        // The TELRADOR build keeps every fiscal service and drops only these two hosted loops.
        if (profile.IsTelrador)
        {
            // Only the IHostedService registration whose implementation is exactly this type is
            // removed; any other registration of the class stays.
            RemoveHosted<TelvoBex.Features.Stock.StockFromCouponsHostedService>(services);
            RemoveHosted<TelvoBex.Features.Ocr.LocalOcrCheck>(services);
            return;
        }

        // Hosted loops whose work would be refusals every few minutes.
        foreach (var hosted in new[]
        {
            typeof(DemoCatalogHostedService),
            typeof(AuditChainVerifyHostedService),
            typeof(ClockMonitorHostedService),
            typeof(BackupHostedService),
            typeof(OutboxSyncHostedService),
            typeof(CloudHeartbeatHostedService),
            typeof(CloudNotificationHostedService),
            typeof(TelvoBex.Features.Diagnostics.ErrorReportSender),
            typeof(TelvoBex.Features.Support.SupportOutboxHostedService),
            typeof(TelvoBex.Features.Market.PlannedPricesHostedService)
        })
            RemoveHosted(services, hosted);

        // Cloud must stop calling during flows that are *allowed* to run.
        services.PostConfigure<CloudOptions>(o => o.Enabled = false);

        // Fiscal clients: never called from supported routes; refuse if they are.
        Replace<TelvoBex.Atk.IAtkClient>(services);
        // A proxy registered as a singleton: resolving it always succeeds, and only a call into it
        // throws, so constructors that take these interfaces still run.
        Replace<ICloudClient>(services);

        // Fiscal stores: the key and certificate files are never created.
        Replace<IFiscalKeyStore>(services, new NoFiscalKeyStore());
        Replace<IFiscalSigner>(services, new NoFiscalSigner());
        Replace<TelvoBex.Infrastructure.Security.IFiscalJournal>(services);
        Replace<TelvoBex.Infrastructure.Security.IRecoveryKeyStore>(services);

        // Fiscal register, outbox, outages and onboarding: everything present in the
        // program alone is reachable and must refuse before it reads or writes.
        Replace<ICouponLedger>(services);
        // Replacing an interface that nothing registered is harmless: RemoveAll finds nothing and
        // the proxy is simply added.
        Replace<TelvoBex.Application.Coupons.ICouponService>(services);
        Replace<TelvoBex.Application.Receipts.IReceiptService>(services);
        Replace<IOutboxService>(services);
        Replace<ITechnicalOutageService>(services);
        Replace<IOnboardingService>(services);
        Replace<IFirstRunService>(services);
        Replace<IDemoClaimService>(services);
        Replace<IProductKeyClaimService>(services);
        Replace<TelvoBex.Application.Licensing.ILicenseReactivationService>(services);
        Replace<ICloudDeviceSyncService>(services);
        Replace<ICloudCouponSyncService>(services);
        Replace<ICloudSecurityEventSyncService>(services);
        Replace<ICloudConsentService>(services);
        Replace<ICloudCatalogSyncService>(services);
        Replace<IFiscalIntegrityGuard>(services);
        Replace<IFiscalExportService>(services);
        Replace<IBackupService>(services);
        Replace<IEmailService>(services);

        // Licensing: present and permissive.
        Replace<ILicenseService, AccountingLicenseService>(services);

        // Optional packages: nobody is entitled, everything is switched off.
        Replace<IModuleGrantStore>(services);
        Replace<IModuleGrantSource, NoModuleGrant>(services);

        // OCR in the cloud: every call must refuse explicitly.
        Replace<ICloudOcrClient, NoCloudOcr>(services);
    }

    /// <summary>
    /// Generic shorthand for removing one hosted loop by type.
    /// </summary>
    private static void RemoveHosted<T>(IServiceCollection services) => RemoveHosted(services, typeof(T));

    private static void RemoveHosted(IServiceCollection services, Type implementation)
    {
        // ToList copies the matches first, because removing from the collection while enumerating
        // it would throw.
        foreach (var d in services.Where(d => d.ServiceType == typeof(IHostedService) && d.ImplementationType == implementation).ToList())
            services.Remove(d);
    }

    /// <summary>
    /// The service becomes a refusing proxy; every call throws FiscalDisabledException.
    /// </summary>
    private static void Replace<T>(IServiceCollection services) where T : class
    {
        services.RemoveAll<T>();
        // One proxy is shared by the whole process; it holds no state, so sharing is harmless.
        services.AddSingleton(RefusingProxy.Create<T>());
    }

    /// <summary>
    /// Swaps in a given instance that every consumer shares for the life of the process.
    /// </summary>
    private static void Replace<T>(IServiceCollection services, T instance) where T : class
    {
        services.RemoveAll<T>();
        services.AddSingleton(instance);
    }

    /// <summary>
    /// Swaps in a working implementation, one per scope.
    /// </summary>
    private static void Replace<T, TImpl>(IServiceCollection services) where T : class where TImpl : class, T
    {
        services.RemoveAll<T>();
        services.AddScoped<T, TImpl>();
    }
}
