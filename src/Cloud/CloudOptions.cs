/*
 * Holds the cloud connection settings, the records that carry support tickets and their messages,
 * a lock-guarded record of the last known reachability, and the registration that wires these into
 * dependency injection. AddCloudClient binds the "Cloud" configuration section, checks it at
 * startup, registers one shared CloudRuntimeState, and builds a typed HttpClient for ICloudClient
 * from the same options. IsConfigured only reads settings, while reachability changes only through
 * the Mark methods.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using TelvoBex.Infrastructure.Security;

namespace TelvoBex.Cloud;

public sealed record CloudSupportMessage(
    Guid Id,
    string From,
    string Author,
    string Text,
    DateTimeOffset At);

public sealed record CloudSupportTicketSummary(
    Guid Id,
    JsonElement Number,
    string Subject,
    bool Urgent,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string LastFrom,
    int MessageCount,
    bool Unread);

public sealed record CloudSupportTicket(
    Guid Id,
    JsonElement Number,
    string Subject,
    bool Urgent,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string LastFrom,
    int MessageCount,
    bool Unread,
    bool HasScreenshot,
    string Page,
    IReadOnlyList<CloudSupportMessage> Messages);

public sealed class CloudOptions
{
    public const string SectionName = "Cloud";

    public bool Enabled { get; set; }

    public string BaseUrl { get; set; } = "http://127.0.0.1:5100";

    public int TimeoutSeconds { get; set; } = 15;

    public int HeartbeatSeconds { get; set; } = 30;

    /// <summary>
    /// Disabled always yields false, even with a valid URL; a relative value such as "api" fails
    /// the absolute-URI check.
    /// </summary>
    public bool IsConfigured =>
        Enabled
        && !string.IsNullOrWhiteSpace(BaseUrl)
        && Uri.TryCreate(BaseUrl, UriKind.Absolute, out _);
}

public sealed class CloudRuntimeState
{
    /// <summary>
    /// Each Mark method sets its fields inside this one lock, so the fields change together.
    /// </summary>
    private readonly object _gate = new();

    public bool? Reachable { get; private set; }

    public string? Error { get; private set; }

    public DateTimeOffset? LastOkAt { get; private set; }

    public DateTimeOffset? LastErrorAt { get; private set; }

    public void MarkReachable()
    {
        lock (_gate)
        {
            Reachable = true;
            Error = null;
            LastOkAt = DateTimeOffset.UtcNow;
        }
    }

    public void MarkNotLinked()
    {
        lock (_gate)
        {
            // Reachability becomes unknown (null), and both timestamps keep their earlier values.
            Reachable = null;
            Error = "not linked";
        }
    }

    public void MarkUnreachable(string error)
    {
        lock (_gate)
        {
            Reachable = false;
            // A blank or whitespace message falls back to "unreachable"; LastOkAt keeps the time
            // of the last success.
            Error = string.IsNullOrWhiteSpace(error) ? "unreachable" : error;
            LastErrorAt = DateTimeOffset.UtcNow;
        }
    }
}

public static class CloudServiceCollectionExtensions
{
    public static IServiceCollection AddCloudClient(
        this IServiceCollection services,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        services
            .AddOptions<CloudOptions>()
            .Bind(configuration.GetSection(CloudOptions.SectionName))
            .Validate(
                o => !o.Enabled
                    || (!string.IsNullOrWhiteSpace(o.BaseUrl)
                        && Uri.TryCreate(o.BaseUrl, UriKind.Absolute, out _)),
                "Cloud:BaseUrl must be an absolute URL when Cloud:Enabled is true.")
            .Validate(
                o =>
                {
                    // When the setting is disabled or the URL is blank, this check passes and
                    // leaves the earlier rule to report the problem.
                    if (!o.Enabled || string.IsNullOrWhiteSpace(o.BaseUrl))
                    {
                        return true;
                    }

                    try
                    {
                        // The URL is trimmed as the client trims it. Only
                        // InvalidOperationException becomes this rule's failure; other exception
                        // types propagate.
                        HttpsUrlRules.EnsureHttpsUnlessLoopback(
                            o.BaseUrl.TrimEnd('/'),
                            "Cloud:BaseUrl");
                        return true;
                    }
                    catch (InvalidOperationException)
                    {
                        return false;
                    }
                },
                "Cloud:BaseUrl must be HTTPS unless it is loopback HTTP.")
            .Validate(
                o => o.TimeoutSeconds > 0 && o.TimeoutSeconds <= 120,
                "Cloud:TimeoutSeconds must be between 1 and 120.")
            .ValidateOnStart();
        // Singleton, so reachability marked by one consumer is seen by all.
        services.AddSingleton<CloudRuntimeState>();
        services
            .AddHttpClient<ICloudClient, CloudClient>((sp, client) =>
            {
                var opts = sp.GetRequiredService<IOptions<CloudOptions>>().Value;
                // The fallback is only reached when the setting is disabled, because validation
                // rejects a blank URL when it is enabled.
                var baseUrl = string.IsNullOrWhiteSpace(opts.BaseUrl)
                    ? "http://127.0.0.1:5100"
                    : opts.BaseUrl.TrimEnd('/');
                client.BaseAddress = new Uri(baseUrl + "/");
                // The clamp repeats the validated 1–120 range; for example, 0 would become 1
                // second.
                client.Timeout = TimeSpan.FromSeconds(
                    Math.Clamp(opts.TimeoutSeconds, 1, 120));
                client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            })
            .RemoveAllLoggers();
        return services;
    }
}
