/*
 * Joins the generic host as an IHostedService that receives a scope factory, ATK and demo options,
 * and a logger through dependency injection.
 */
using TelvoBex.Atk;
using TelvoBex.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TelvoBex.Application.Setup;

/// <summary>
/// Hosted service registered for the demo catalog; starting and stopping do no work.
/// </summary>
public sealed class DemoCatalogHostedService : IHostedService
{
    /// <summary>
    /// The host keeps hosted services as singletons, so scoped services such as a DbContext can be
    /// reached only through scopes created from this factory.
    /// </summary>
    readonly IServiceScopeFactory scopes;
    readonly IOptions<AtkOptions> atk;
    readonly IOptions<DemoOptions> demo;
    readonly ILogger<DemoCatalogHostedService> logger;

    public DemoCatalogHostedService(
        IServiceScopeFactory scopes,
        IOptions<AtkOptions> atk,
        IOptions<DemoOptions> demo,
        ILogger<DemoCatalogHostedService> logger)
    {
        this.scopes = scopes;
        this.atk = atk;
        this.demo = demo;
        this.logger = logger;
    }

    public async Task StartAsync(CancellationToken ct)
    {
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
