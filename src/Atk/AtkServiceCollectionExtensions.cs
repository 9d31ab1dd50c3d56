using Microsoft.Extensions.Options;
using TelvoBex.Infrastructure.Security;

namespace TelvoBex.Atk;

public static class AtkServiceCollectionExtensions
{
    /// <summary>
    /// Binds <see cref="AtkOptions"/> from section "Atk" and registers <see cref="IAtkClient"/> as a
    /// typed HttpClient, like <c>AddCloudClient</c>.
    /// </summary>
    public static IServiceCollection AddAtkClient(
        this IServiceCollection services,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        services
            .AddOptions<AtkOptions>()
            .Bind(configuration.GetSection(AtkOptions.SectionName))
            .Validate(
                o => string.IsNullOrWhiteSpace(o.BaseUrl) || Uri.TryCreate(o.BaseUrl, UriKind.Absolute, out _),
                "Atk:BaseUrl must be an absolute URL.")
            .Validate(
                o =>
                {
                    if (string.IsNullOrWhiteSpace(o.BaseUrl)) return true;
                    try
                    {
                        HttpsUrlRules.EnsureHttpsUnlessLoopback(o.BaseUrl.TrimEnd('/'), "Atk:BaseUrl");
                        return true;
                    }
                    catch (InvalidOperationException)
                    {
                        return false;
                    }
                },
                "Atk:BaseUrl must be HTTPS unless it is loopback HTTP.")
            .Validate(
                o => o.TimeoutSeconds > 0 && o.TimeoutSeconds <= 120,
                "Atk:TimeoutSeconds must be between 1 and 120.")
            .ValidateOnStart();
        services
            .AddHttpClient<IAtkClient, AtkClient>((sp, client) =>
            {
                var opts = sp.GetRequiredService<IOptions<AtkOptions>>().Value;
                // No address configured leaves BaseAddress unset; the client then answers every
                // call with a status-0 failure instead of sending anywhere.
                if (!string.IsNullOrWhiteSpace(opts.BaseUrl))
                    client.BaseAddress = new Uri(opts.BaseUrl.TrimEnd('/') + "/");
                client.Timeout = TimeSpan.FromSeconds(Math.Clamp(opts.TimeoutSeconds, 1, 120));
                client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            })
            .RemoveAllLoggers();
        return services;
    }
}
