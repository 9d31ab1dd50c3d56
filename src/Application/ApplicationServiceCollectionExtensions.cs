/*
 * Registers the application's feature groups, options, services, hosted services and logging
 * providers in the dependency-injection container in one extension call, and returns the same
 * collection for chaining. Feature groups go first through their own extension methods, then
 * options are bound from the "Auth" and "PublicCoupon" sections, then the individual services.
 * Scoped services get one instance per scope, such as a request, while singletons and hosted
 * services live for the whole process. Hosted services that need a scoped service must therefore
 * create their own scope. The file logger is built once and exposed under two service types.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using TelvoBex.Application.Auth;
using TelvoBex.Application.Backup;
using TelvoBex.Application.Cloud;
using TelvoBex.Application.Ledger;
using TelvoBex.Application.Onboarding;
using TelvoBex.Application.Outbox;
using TelvoBex.Application.Receipts;
using TelvoBex.Application.Reports;
using TelvoBex.Application.Setup;
using TelvoBex.Application.Time;
using TelvoBex.Application.Coupons;
using TelvoBex.Application.Email;
using TelvoBex.Application.Catalog;
using TelvoBex.Application.Outages;
using TelvoBex.Application.Permissions;
using TelvoBex.Application.Export;
using TelvoBex.Features.Stock;
using TelvoBex.Features.Debts;
using TelvoBex.Features.BusinessRequests;
using TelvoBex.Features.Tables;
using TelvoBex.Features.Catalog;
using TelvoBex.Features.Documents;
using TelvoBex.Features.Market;
using TelvoBex.Features.Diagnostics;
using TelvoBex.Features.Branding;
using TelvoBex.Features.Modules;
using TelvoBex.Features.Ocr;
using TelvoBex.Features.Partners;
using TelvoBex.Features.Pharmacy;
using TelvoBex.Features.Purchases;
using TelvoBex.Features.PurchaseBook;
using TelvoBex.Features.Printing;
using TelvoBex.Features.Reports;
using TelvoBex.Features.BankAccounts;
using TelvoBex.Features.SalesInvoices;
using TelvoBex.Features.SalesBook;
using TelvoBex.Features.FastFood;
using TelvoBex.Features.Support;
using TelvoBex.Features.Till;
using TelvoBex.Hosting;
using TelvoBex.Infrastructure.Export;
using TelvoBex.Infrastructure.Logging;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Infrastructure.Time;

namespace TelvoBex.Application;

public static class ApplicationServiceCollectionExtensions
{
    /// <summary>
    /// Call this once at startup on the host's service collection; configuration is read only for
    /// the two options sections bound below. When a service type is registered more than once,
    /// resolving a single instance returns the last registration.
    /// </summary>
    public static IServiceCollection AddTelradorApplication(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.AddHttpContextAccessor();
        services.AddCatalogFeatures();
        services.AddPartnerFeatures();
        services.AddStockFeatures();
        services.AddDebtFeatures();
        services.AddFastFoodFeatures();
        services.AddPurchaseFeatures();
        services.AddSalesInvoiceFeatures();
        services.AddBankAccountFeatures();
        services.AddSalesBookFeatures();
        services.AddPurchaseBookFeatures();
        services.AddModuleFeatures();
        services.AddTableFeatures();
        services.AddPrintFeatures();
        services.AddOcrFeatures();
        services.AddMarketFeatures();
        services.AddPharmacyFeatures();
        services.AddDocumentFeatures();
        services.AddReportBuilderFeatures();
        services.AddQuickButtonFeatures();
        services.AddBusinessIconFeatures();
        services.AddBusinessChangeRequestFeatures();
        services.AddSupportFeatures();
        // Binding is deferred until IOptions<AuthOptions> is first resolved, and a missing "Auth"
        // section yields default-constructed options rather than an error.
        services.Configure<AuthOptions>(configuration.GetSection("Auth"));
        services.Configure<PublicCouponOptions>(configuration.GetSection("PublicCoupon"));
        // Singleton, so every request sees the same session store instance for the life of the
        // process.
        services.AddSingleton<IAuthSessionStore, InMemoryAuthSessionStore>();
        services.AddScoped<ISetupService, SetupService>();
        services.AddScoped<IVatRegistrationService, VatRegistrationService>();
        services.AddScoped<IFirstRunService, FirstRunService>();
        services.AddScoped<IDemoClaimService, DemoClaimService>();
        services.AddScoped<IProductKeyClaimService, ProductKeyClaimService>();
        services.AddScoped<IRecoveryKeyEmailOutbox, RecoveryKeyEmailOutbox>();
        services.AddScoped<IDemoCatalogSeeder, DemoCatalogSeeder>();
        // The host starts hosted services in the order they are added, so this one starts before
        // the audit-chain, clock, backup, outbox, heartbeat and notification services and the
        // error report sender below.
        services.AddHostedService<DemoCatalogHostedService>();
        services.AddSingleton<ILocalProfileService, LocalProfileService>();
        services.AddScoped<ITillSettingsService, TillSettingsService>();
        services.AddScoped<PermissionService>();
        services.AddScoped<ICatalogService, CatalogService>();
        services.AddScoped<IArticleImportService, ArticleImportService>();
        services.AddScoped<IAuthService, AuthService>();
        services.AddScoped<IOnboardingService, OnboardingService>();
        services.AddScoped<ICloudDeviceSyncService, CloudDeviceSyncService>();
        services.AddScoped<TelvoBex.Application.Licensing.ILicenseService, TelvoBex.Application.Licensing.LicenseService>();
        services.AddScoped<TelvoBex.Application.Licensing.ILicenseReactivationService, TelvoBex.Application.Licensing.LicenseReactivationService>();
        services.AddScoped<ICloudCouponSyncService, CloudCouponSyncService>();
        services.AddScoped<ICloudSecurityEventSyncService, CloudSecurityEventSyncService>();
        services.AddScoped<ICloudConsentService, CloudConsentService>();
        services.AddScoped<ICloudCatalogSyncService, CloudCatalogSyncService>();
        services.AddScoped<TelvoBex.Application.Integrity.IFiscalIntegrityGuard, TelvoBex.Application.Integrity.FiscalIntegrityGuard>();
        services.AddScoped<TelvoBex.Application.Integrity.IAuditChainService, TelvoBex.Application.Integrity.AuditChainService>();
        services.AddHostedService<TelvoBex.Application.Integrity.AuditChainVerifyHostedService>();
        services.AddHostedService<TelvoBex.Application.Time.ClockMonitorHostedService>();
        services.AddScoped<ICouponService, CouponService>();
        services.AddScoped<IReceiptService, ReceiptService>();
        services.AddScoped<IBackupService, BackupService>();
        services.AddHostedService<BackupHostedService>();
        services.AddSingleton<ICouponLedger, CouponLedger>();
        services.AddScoped<LedgerReplayService>();
        services.AddScoped<IFiscalExportService, FiscalExportService>();
        services.AddScoped<IReportService, ReportService>();
        services.AddScoped<IOutboxService, OutboxService>();
        services.AddScoped<ITechnicalOutageService, TechnicalOutageService>();
        services.AddScoped<IEmailService, EmailService>();
        // Singleton, so any scoped service or hosted service that resolves it gets one shared
        // instance across scopes.
        services.AddSingleton<OutboxSignal>();
        services.AddHostedService<OutboxSyncHostedService>();
        services.AddHostedService<CloudHeartbeatHostedService>();
        services.AddSingleton<CloudNotificationInbox>();
        services.AddHostedService<CloudNotificationHostedService>();
        // TryAdd keeps a TimeProvider that is already registered, such as a fake clock added
        // before this call; otherwise the system clock is used.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<ErrorReportQueue>();
        services.AddHttpContextAccessor();
        // Logging collects every ILoggerProvider registration, so this capture provider and the
        // file provider below both receive entries alongside the host's own providers.
        services.AddSingleton<ILoggerProvider, ErrorCaptureLoggerProvider>();
        // Created on first resolution and needs LocalDataDirectory from the container; logs go to
        // a "logs" folder under its DataDirectory, with infoCapBytes of 10 * 1024 * 1024 =
        // 10,485,760.
        services.AddSingleton(sp =>
            new FileLoggerProvider(
                Path.Combine(sp.GetRequiredService<LocalDataDirectory>().DataDirectory, "logs"),
                infoCapBytes: 10 * 1024 * 1024));
        // Both forwarding registrations resolve the one FileLoggerProvider singleton above, so
        // logging and IAgentLogSource consumers share one instance instead of each getting its
        // own.
        services.AddSingleton<ILoggerProvider>(sp => sp.GetRequiredService<FileLoggerProvider>());
        services.AddSingleton<IAgentLogSource>(sp => sp.GetRequiredService<FileLoggerProvider>());
        services.AddHostedService<ErrorReportSender>();
        return services;
    }
}
