using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace TelvoBex.Tests;

/// <summary>
/// The real program, hosted in-process with its own temporary data folders. Settings given here
/// override appsettings.json; <paramref name="services"/> lets a test register a seam the code
/// offers (e.g. <c>IProductKeyPolicy</c>) before the host is built.
/// </summary>
public sealed class AgentHost(
    IDictionary<string, string?>? settings = null,
    Action<IServiceCollection>? services = null) : WebApplicationFactory<Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("telvobex-test-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development");
        builder.UseSetting("TelvoBex:DataDirectory", Path.Combine(Root, "data"));
        builder.UseSetting("TelvoBex:MachineKeyDirectory", Path.Combine(Root, "machine-keys"));
        builder.UseSetting("TelvoBex:ProfilesRoot", Path.Combine(Root, "profiles"));
        foreach (var (key, value) in settings ?? new Dictionary<string, string?>())
            builder.UseSetting(key, value);
        if (services is not null)
            builder.ConfigureServices(services);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
