/*
 * Registers the agent's services for dependency injection. It reads the agent profile from
 * configuration and registers it as a singleton, then configures JSON, CORS, OpenAPI and the
 * option bindings. Next it adds the client, infrastructure, persistence and application modules,
 * plus the accounting features when the profile is an accounting one. The profile-specific
 * registrations come last.
 */
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.Configuration;
using TelvoBex.Application;
using TelvoBex.Atk;
using TelvoBex.Application.Licensing;
using TelvoBex.Cloud;
using TelvoBex.Features.Accounting;
using TelvoBex.Infrastructure;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Persistence;

namespace TelvoBex.Hosting;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddTelvoBexServices(
        this IServiceCollection services,
        IConfiguration configuration,
        IHostEnvironment environment)
    {
        var profile = AgentProfile.FromConfiguration(configuration);
        // This same instance is read later by the pipeline to decide whether the accounting gate
        // is applied.
        services.AddSingleton(profile);

        services.ConfigureHttpJsonOptions(options =>
        {
            // In HTTP JSON, enums are read and written as their names rather than as numbers.
            options.SerializerOptions.Converters.Add(
                new System.Text.Json.Serialization.JsonStringEnumConverter());
        });

        services.AddCors(options =>
        {
            options.AddDefaultPolicy(policy =>
                policy.WithOrigins(
                          "http://localhost:3000",
                          "http://127.0.0.1:3000")
                      .AllowAnyHeader()
                      .AllowAnyMethod());
        });

        services.AddOpenApi();
        services.Configure<TaxpayerHeaderOptions>(configuration.GetSection(TaxpayerHeaderOptions.SectionName));
        services.Configure<DemoOptions>(configuration.GetSection("Demo"));
        services.Configure<BackupOptions>(configuration.GetSection("Backup"));
        services.Configure<LedgerOptions>(configuration.GetSection(LedgerOptions.SectionName));
        services.AddAtkClient(configuration);
        services.AddCloudClient(configuration);
        // The policy is built once from configuration here and shared as a single instance.
        services.AddSingleton<IProductKeyPolicy>(ProductKeyPolicy.FromConfiguration(configuration));
        services.AddSingleton<AtkRuntimeState>();
        services.AddSingleton<AttemptLimiter>();
        services.AddTelradorInfrastructure(configuration);
        services.AddTelradorPersistence(configuration, environment);
        services.AddTelradorApplication(configuration);
        // Accounting features are registered only for the accounting profile.
        if (profile.IsAccounting)
            services.AddAccountingFeatures(configuration);
        // Applied last, after the shared and accounting registrations.
        ProfileServices.Apply(services, profile);
        return services;
    }
}
