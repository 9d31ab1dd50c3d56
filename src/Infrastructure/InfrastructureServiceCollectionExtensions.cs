/*
 * Registers the infrastructure services in the DI container and returns the same collection so
 * calls can be chained. Three option sections are bound from configuration first. Almost all
 * services are singletons shared for the app's lifetime; the printer catalog is scoped. The
 * profile store is opened from the host environment, TelvoBex options and an optional
 * AgentProfile, and the data directory is then derived from that store.
 */
using Microsoft.Extensions.DependencyInjection;
using TelvoBex.Application.Integrity;
using TelvoBex.Application.Setup;
using TelvoBex.Hosting;
using TelvoBex.Infrastructure.Printing;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Infrastructure.Signing;
using TelvoBex.Infrastructure.Time;

namespace TelvoBex.Infrastructure;

public static class InfrastructureServiceCollectionExtensions
{
    public static IServiceCollection AddTelradorInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        // Options are bound before the services that read them are registered; TelradorClock reads
        // TelradorTimeOptions once in its constructor.
        services.Configure<TelvoBexOptions>(configuration.GetSection(TelvoBexOptions.SectionName));
        services.Configure<TelradorTimeOptions>(configuration.GetSection(TelradorTimeOptions.SectionName));
        services.Configure<PrinterOptions>(configuration.GetSection(PrinterOptions.SectionName));

        services.AddSingleton<PrinterSelectionState>();
        // Scoped, so each scope gets its own catalog, while PrinterSelectionState above is one
        // shared singleton.
        services.AddScoped<IPrinterCatalog, PrinterCatalog>();

        // GetService, unlike GetRequiredService, yields null when no AgentProfile is registered,
        // so Open receives null instead of resolution failing.
        services.AddSingleton(sp => LocalProfileStore.Open(
            sp.GetRequiredService<Microsoft.Extensions.Hosting.IHostEnvironment>(),
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<TelvoBexOptions>>().Value,
            sp.GetService<AgentProfile>()));

        // Runs CreateDataDirectory once, on first resolution, and every consumer then shares that
        // LocalDataDirectory.
        services.AddSingleton(sp => sp.GetRequiredService<LocalProfileStore>().CreateDataDirectory());
        services.AddSingleton<IDataAtRestProtector, MachineDataAtRestProtector>();

        services.AddSingleton<IFiscalJournal, FileFiscalJournal>();
        services.AddSingleton<FiscalIntegrityState>();
        services.AddSingleton<SiatkClockSync>();
        // TelradorClock depends on the SiatkClockSync singleton registered just above; both are
        // singletons, so all callers share one correction state.
        services.AddSingleton<ITelradorClock, TelradorClock>();
        services.AddSingleton<IRecoveryKeyStore, FileRecoveryKeyStore>();
        services.AddSingleton<IBusinessLogoStore, FileBusinessLogoStore>();

        services.AddSingleton<IFiscalKeyStore, FileFiscalKeyStore>();
        services.AddSingleton<IFiscalSigner, EcdsaFiscalSigner>();

        services.AddSingleton<IReceiptPrinter, EscPosReceiptPrinter>();

        return services;
    }
}
