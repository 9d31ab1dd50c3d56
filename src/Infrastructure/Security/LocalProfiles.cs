using TelvoBex.Hosting;

namespace TelvoBex.Infrastructure.Security;

public sealed record LocalProfileInfo(
    string Id,
    string Label,
    bool IsActive,
    bool IsDefault,
    DateTimeOffset CreatedAtUtc,
    ulong? Nui,
    ulong? PosId,
    string BusinessName);

/// <summary>A one-shot restart request, set once and consumed once.</summary>
public static class LocalProfileHost
{
    private static int _restart;
    public static void RequestRestart() => Interlocked.Exchange(ref _restart, 1);
    /// <summary>
    /// Exchange reads and clears the flag in one atomic step, so of two concurrent callers only one
    /// sees true, and several requests before a consume count as one.
    /// </summary>
    public static bool ConsumeRestart() => Interlocked.Exchange(ref _restart, 0) == 1;
}

/// <summary>
/// Keeps the agent API on the loopback interface. Binding anywhere else is an explicit opt-in,
/// meant for a controlled private network.
/// </summary>
public static class LoopbackListenGuard
{
    public static void BindLoopback(Microsoft.AspNetCore.Builder.WebApplicationBuilder builder, int port, string allowNonLoopbackKey)
    {
        // Cap request bodies explicitly.
        builder.WebHost.ConfigureKestrel(options =>
        {
            // 512 × 1024 × 1024 = 536,870,912 bytes per request body.
            options.Limits.MaxRequestBodySize = 512L * 1024 * 1024;
        });

        var allow = builder.Configuration.GetValue(allowNonLoopbackKey, false);
        if (allow)
        {
            // ASPNETCORE_URLS wins over urls. If the opt-in is true but neither is set, control
            // falls through to the loopback listener at the end.
            var urls = builder.Configuration["ASPNETCORE_URLS"] ?? builder.Configuration["urls"];
            if (!string.IsNullOrWhiteSpace(urls))
            {
                builder.WebHost.UseUrls(urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                return;
            }
        }

        var explicitUrls = builder.Configuration["ASPNETCORE_URLS"] ?? builder.Configuration["urls"];
        if (!string.IsNullOrWhiteSpace(explicitUrls))
        {
            if (!AllLoopback(explicitUrls))
                throw new InvalidOperationException(
                    $"Refusing to bind '{explicitUrls}'. The agent API stays on 127.0.0.1 unless {allowNonLoopbackKey}=true (use TLS on a private network).");
            builder.WebHost.UseUrls(explicitUrls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            return;
        }

        builder.WebHost.ConfigureKestrel(options =>
        {
            options.Listen(System.Net.IPAddress.Loopback, port);
        });
    }

    private static bool AllLoopback(string urls)
    {
        foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !HttpsUrlRules.IsLoopback(uri))
                return false;
        }

        return true;
    }
}
