using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace TelvoBex.Tests;

/// <summary>A stand-in from stubs/ started on loopback on a free port, stopped with the test.</summary>
public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandIn(WebApplication app, string baseUrl) => (_app, BaseUrl) = (app, baseUrl);

    public string BaseUrl { get; }

    /// <summary>
    /// GetService returns null when T is not registered; the ! only silences the compiler warning.
    /// </summary>
    public T Get<T>() where T : notnull => (T)_app.Services.GetService(typeof(T))!;

    public static Task<StandIn> AtkAsync() => StartAsync(AtkStub.AtkServerApp.Build);

    public static Task<StandIn> CloudAsync() => StartAsync(CloudStub.CloudApp.Build);

    private static async Task<StandIn> StartAsync(Func<string[], WebApplication> build)
    {
        // Port 0 lets the OS pick a free port, so parallel tests do not clash.
        var app = build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        // The real address, with the port actually bound, is known only after StartAsync. One URL
        // was given, so First is that URL.
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new StandIn(app, address);
    }

    public async ValueTask DisposeAsync()
    {
        // Stopped before it is disposed, so the server shuts down in order.
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
