/*
 * Maps every HTTP route group onto the built web application, choosing one of two route sets. When
 * a registered AgentProfile reports accounting mode, only the accounting routes are mapped and the
 * method returns early. Otherwise the general health, status, setup, catalog, feature and
 * infrastructure groups are mapped in sequence, followed by a development-only group.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TelvoBex.Hosting;

namespace TelvoBex.Endpoints;

public static class EndpointRouteBuilderExtensions
{
    /// <summary>
    /// Extends the built app because it reads both app.Services and app.Environment; it returns the
    /// same app so startup calls can chain.
    /// </summary>
    public static WebApplication MapTelvoBexEndpoints(this WebApplication app)
    {
        // GetService returns null when no AgentProfile is registered, so the full route set is
        // mapped instead of startup throwing.
        var profile = app.Services.GetService<AgentProfile>();
        // Accounting mode is exclusive: returning here means none of the groups below, not even
        // health or auth, get mapped.
        if (profile is not null && profile.IsAccounting)
            return Features.Accounting.AccountingFeatures.MapAccountingEndpoints(app);

        // Each mapper adds its routes straight onto app, and their return values are discarded.
        HealthEndpoints.MapHealthEndpoints(app);
        StatusEndpoints.MapStatusEndpoints(app);
        Setup.SetupEndpoints.MapSetupEndpoints(app);
        Catalog.CatalogEndpoints.MapCatalogEndpoints(app);
        Features.Catalog.CatalogFeatures.MapCatalogFeatures(app);
        Features.Partners.PartnerFeatures.MapPartnerFeatures(app);
        Features.Stock.StockFeatures.MapStockFeatures(app);
        Features.Debts.DebtFeatures.MapDebtFeatures(app);
        Features.FastFood.FastFoodFeatures.MapFastFoodFeatures(app);
        Features.Purchases.PurchaseFeatures.MapPurchaseFeatures(app);
        Features.SalesInvoices.SalesInvoiceFeatures.MapSalesInvoiceFeatures(app);
        Features.BankAccounts.BankAccountFeatures.MapBankAccountFeatures(app);
        Features.SalesBook.SalesBookFeatures.MapSalesBookFeatures(app);
        Features.PurchaseBook.PurchaseBookFeatures.MapPurchaseBookFeatures(app);
        Features.Modules.ModuleFeatures.MapModuleFeatures(app);
        Features.Tables.TableFeatures.MapTableFeatures(app);
        Features.Printing.PrintFeatures.MapPrintFeatures(app);
        Features.Ocr.OcrEndpoints.MapOcrFeatures(app);
        Features.Market.MarketEndpoints.MapMarketFeatures(app);
        Features.Pharmacy.PharmacyFeatures.MapPharmacyFeatures(app);
        Features.Documents.DocumentFeatures.MapDocumentFeatures(app);
        Features.Reports.ReportBuilderEndpoints.MapReportBuilderEndpoints(app);
        Features.Till.QuickButtonFeatures.MapQuickButtonFeatures(app);
        Features.Branding.BusinessIconFeatures.MapBusinessIconFeatures(app);
        Features.BusinessRequests.BusinessChangeRequestFeatures.MapBusinessChangeRequestFeatures(app);
        Features.Support.SupportFeatures.MapSupportFeatures(app);
        Features.Diagnostics.DiagnosticsEndpoints.MapDiagnosticsFeatures(app);
        Auth.AuthEndpoints.MapAuthEndpoints(app);
        Onboarding.OnboardingEndpoints.MapOnboardingEndpoints(app);
        Coupons.CouponEndpoints.MapCouponEndpoints(app);
        Coupons.PublicCouponEndpoints.MapPublicCouponEndpoints(app);
        Email.EmailEndpoints.MapEmailEndpoints(app);
        Cloud.CloudConsentEndpoints.MapCloudConsentEndpoints(app);
        Cloud.CloudNotificationEndpoints.MapCloudNotificationEndpoints(app);
        Printer.PrinterEndpoints.MapPrinterEndpoints(app);
        Outbox.OutboxEndpoints.MapOutboxEndpoints(app);
        Outages.OutageEndpoints.MapOutageEndpoints(app);
        Export.ExportEndpoints.MapExportEndpoints(app);
        Integrity.IntegrityEndpoints.MapIntegrityEndpoints(app);
        Backup.BackupEndpoints.MapBackupEndpoints(app);
        Ledger.LedgerEndpoints.MapLedgerEndpoints(app);
        Reports.ReportEndpoints.MapReportEndpoints(app);

        // Outside the Development environment the AtkDev routes are never registered, so requests
        // to them find no endpoint.
        if (app.Environment.IsDevelopment())
            AtkDevEndpoints.MapAtkDevEndpoints(app);

        return app;
    }
}
