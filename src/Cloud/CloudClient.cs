/*
 * Typed async wrapper over cloud-api endpoints. Nearly every public method builds a relative path
 * and an optional body, then goes through GetRequiredAsync, PostRequiredAsync or PutRequiredAsync
 * into SendRequiredAsync. That method checks IsEnabled, attaches the keystore's device key, sends
 * the request, and either deserializes the body or throws a CloudApiException built by TryError.
 * SendErrorReportsAsync is the one call that skips that path: it uses a caller-supplied key and
 * ignores the success body. The registry and update-manifest reads turn a 404 into null. Paths are
 * relative, so they resolve against the injected HttpClient's BaseAddress.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using TelvoBex.Atk;
using TelvoBex.Infrastructure.Signing;

namespace TelvoBex.Cloud;

/// <summary>
/// Real <see cref="ICloudClient"/> backed by cloud-api. Wire format uses the web JSON defaults
/// with string enums; the device's own API key (held in the fiscal keystore) is attached as
/// <c>X-Telrador-Device-Key</c> on requests when present. Failures are thrown as exceptions so the
/// caller can log and retry.
/// </summary>
public sealed class CloudClient : ICloudClient
{
    /// <summary>
    /// One static instance serializes every request body and parses every success and error body,
    /// so changing it changes the wire format of all calls at once. Web defaults give camelCase
    /// names and write nulls explicitly, and enums travel as their names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly HttpClient http;
    private readonly IOptions<CloudOptions> options;
    private readonly IFiscalKeyStore fiscalKeyStore;
    /// <summary>
    /// Optional; when absent, RedeemAsync sends a null AtkEnvironment.
    /// </summary>
    private readonly IOptions<AtkOptions>? atk;

    public CloudClient(HttpClient http, IOptions<CloudOptions> options, IFiscalKeyStore keys,
        IOptions<AtkOptions>? atk = null)
    {
        this.http = http;
        this.options = options;
        fiscalKeyStore = keys;
        this.atk = atk;
    }
    /// <summary>
    /// Gate checked before any network traffic; when false, every call throws
    /// InvalidOperationException.
    /// </summary>
    public bool IsEnabled => options.Value.IsConfigured;

    // ---- Device lifecycle ------------------------------------------------

    public Task<CloudDeviceLink> RedeemAsync(string token, string? label, CancellationToken ct = default)
    {
        // Also send Kind="Desktop" plus AtkEnvironment so the cloud records the device's type.
        var body = new CloudRedeemRequest(token, label, "Desktop", atk?.Value.Environment.ToString());
        // The link is required: a literal null response body throws instead of returning null.
        return PostRequiredAsync<CloudRedeemRequest, CloudDeviceLink>("/api/activation/redeem", body, ct);
    }

    public Task<CloudDeviceLink> ConnectAsync(ulong nui, ulong posId, ulong? branchId, ulong? applicationId,
        CancellationToken ct = default)
    {
        // Null branch or application ids are sent as explicit JSON nulls, not omitted.
        var body = new CloudConnectRequest(nui, posId, branchId, applicationId);
        return PostRequiredAsync<CloudConnectRequest, CloudDeviceLink>("/api/devices/connect", body, ct);
    }

    /// <summary>
    /// A null expiry is serialized as a null field in the body.
    /// </summary>
    public Task<CloudDeviceDto> ActivateAsync(Guid deviceId, DateTimeOffset? certificateExpiresAt,
        CancellationToken ct = default)
        => PostRequiredAsync<CloudActivateRequest, CloudDeviceDto>($"/api/devices/{deviceId}/activated",
            new CloudActivateRequest(certificateExpiresAt), ct);

    public async Task<string?> EmailRecoveryKeyAsync(Guid deviceId, string recoveryKey, CancellationToken ct = default)
    {
        var response = await PostRequiredAsync<CloudRecoveryKeyRequest, CloudRecoveryKeyResponse>(
            $"/api/devices/{deviceId}/recovery-key", new CloudRecoveryKeyRequest(recoveryKey), ct);
        // Only the status string is surfaced, and it may itself be null.
        return response.Status;
    }

    /// <summary>
    /// new object() serializes to {}, so the POST carries an empty JSON object rather than no
    /// content.
    /// </summary>
    public Task<CloudLicense> CheckLicenseAsync(Guid deviceId, CancellationToken ct = default)
        => PostRequiredAsync<object?, CloudLicense>($"/api/devices/{deviceId}/license", new object(), ct);

    public async Task HeartbeatAsync(Guid deviceId, DateTimeOffset? lastSyncAt = null, ulong? lastCouponNumber = null,
        CancellationToken ct = default)
    {
        // The returned device is parsed and discarded, but a literal null body still throws.
        await PostRequiredAsync<CloudHeartbeatRequest, CloudDeviceDto>($"/api/devices/{deviceId}/heartbeat",
            new CloudHeartbeatRequest(lastSyncAt, lastCouponNumber), ct);
    }

    public async Task SendErrorReportsAsync(Guid deviceId, string deviceApiKey,
        IReadOnlyList<CloudErrorReport> errors, CancellationToken ct = default)
    {
        // Repeated here because this method does not go through SendRequiredAsync.
        if (!IsEnabled) { throw new InvalidOperationException("Cloud is disabled. Set Cloud:Enabled and Cloud:BaseUrl."); }

        // The deviceApiKey is passed in rather than read from the keystore.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/api/devices/{deviceId}/errors")
        {
            Content = JsonContent.Create(new CloudErrorReportsRequest(errors), options: JsonOptions),
        };
        // Added unconditionally, whereas SendRequiredAsync skips a blank keystore key;
        // TryAddWithoutValidation skips header format checks.
        request.Headers.TryAddWithoutValidation("X-Telrador-Device-Key", deviceApiKey);
        using var response = await http.SendAsync(request, ct);
        // The success body is never read, so any 2xx succeeds whatever it contains.
        if (!response.IsSuccessStatusCode)
        {
            var (message, code) = TryError(await response.Content.ReadAsStringAsync(ct));
            // Same error mapping as SendRequiredAsync.
            throw new CloudApiException((int)response.StatusCode, message ?? $"cloud-api {(int)response.StatusCode}", code);
        }
    }

    // ---- Business requests -------------------------------------------------

    public Task<CloudArticleFields> GetArticleFieldsAsync(Guid deviceId, CancellationToken ct = default)
        => GetRequiredAsync<CloudArticleFields>($"/api/devices/{deviceId}/article-fields", ct);

    public Task<CloudBusinessChangeRequest> CreateBusinessChangeRequestAsync(
        Guid deviceId, CloudCreateBusinessChangeRequest request, CancellationToken ct = default)
        => PostRequiredAsync<CloudCreateBusinessChangeRequest, CloudBusinessChangeRequest>(
            $"/api/devices/{deviceId}/business-change-requests", request, ct);

    // ---- Support tickets ---------------------------------------------------

    public Task<CloudSupportTicket> CreateSupportTicketAsync(
        Guid deviceId, CloudCreateSupportTicket request, CancellationToken ct = default)
        => PostRequiredAsync<CloudCreateSupportTicket, CloudSupportTicket>(
            $"/api/devices/{deviceId}/support-tickets", request, ct);

    /// <summary>
    /// The await is needed because Task&lt;List&lt;T&gt;&gt; does not convert to
    /// Task&lt;IReadOnlyList&lt;T&gt;&gt;.
    /// </summary>
    public async Task<IReadOnlyList<CloudSupportTicketSummary>> ListSupportTicketsAsync(
        Guid deviceId, CancellationToken ct = default)
        => await GetRequiredAsync<List<CloudSupportTicketSummary>>(
            $"/api/devices/{deviceId}/support-tickets", ct);

    public Task<CloudSupportTicket> GetSupportTicketAsync(Guid deviceId, Guid ticketId, CancellationToken ct = default)
        => GetRequiredAsync<CloudSupportTicket>($"/api/devices/{deviceId}/support-tickets/{ticketId}", ct);

    public Task<CloudSupportTicket> ReplySupportTicketAsync(
        Guid deviceId, Guid ticketId, CloudSupportReply reply, CancellationToken ct = default)
        => PostRequiredAsync<CloudSupportReply, CloudSupportTicket>(
            $"/api/devices/{deviceId}/support-tickets/{ticketId}/messages", reply, ct);

    public async Task<IReadOnlyList<CloudBusinessChangeRequest>> ListBusinessChangeRequestsAsync(
        Guid deviceId, CancellationToken ct = default)
        => await GetRequiredAsync<List<CloudBusinessChangeRequest>>(
            $"/api/devices/{deviceId}/business-change-requests", ct);

    // ---- Registry ----------------------------------------------------------

    public async Task<CloudRegistryBusiness?> GetRegistryBusinessAsync(Guid deviceId, string nui, CancellationToken ct = default)
    {
        // Escaping keeps characters such as '/' or '?' in the nui inside one path segment. Only a
        // 404 means absent; every other failure still throws.
        try
        {
            return await GetRequiredAsync<CloudRegistryBusiness>(
                $"/api/devices/{deviceId}/registry/{Uri.EscapeDataString(nui)}", ct);
        }
        catch (CloudApiException ex) when (ex.StatusCode == 404) { return null; }
    }

    public Task<CloudRegistryBusiness> ContributeRegistryBusinessAsync(
        Guid deviceId, CloudRegistryContribution body, CancellationToken ct = default)
        => PostRequiredAsync<CloudRegistryContribution, CloudRegistryBusiness>(
            $"/api/devices/{deviceId}/registry", body, ct);

    /// <summary>
    /// The response is parsed only to confirm the call succeeded and is then dropped.
    /// </summary>
    public async Task SendSecurityEventsAsync(Guid deviceId, IReadOnlyList<CloudSecurityEvent> events, CancellationToken ct = default)
        => await PostRequiredAsync<CloudSecurityEventsRequest, CloudSecurityEventsResponse>(
            $"/api/devices/{deviceId}/security-events", new CloudSecurityEventsRequest(events), ct);

    // ---- Sync ingest ----------------------------------------------------

    public Task<CloudCouponIngestResponse> IngestCouponsAsync(CloudCouponIngestRequest request, CancellationToken ct = default)
        => PostRequiredAsync<CloudCouponIngestRequest, CloudCouponIngestResponse>("/api/sync/coupons", request, ct);

    public Task<CloudCatalogIngestResponse> IngestCatalogAsync(CloudCatalogIngestRequest request, CancellationToken ct = default)
        => PostRequiredAsync<CloudCatalogIngestRequest, CloudCatalogIngestResponse>("/api/sync/catalog", request, ct);

    public async Task<IReadOnlyList<CloudCatalogArticle>> ListArticlesAsync(Guid businessId,
        DateTimeOffset? since = null, CancellationToken ct = default)
    {
        var path = $"/api/businesses/{businessId}/articles";
        // The time is converted to UTC and sent in round-trip format, so 14:30 at +02:00 becomes
        // 12:30:00.0000000+00:00. Escaping turns the '+' into %2B, which a query string would
        // otherwise read as a space.
        if (since is { } s) { path += "?since=" + Uri.EscapeDataString(s.ToUniversalTime().ToString("O")); }
        return await GetRequiredAsync<List<CloudCatalogArticle>>(path, ct);
    }

    // ---- Data consent --------------------------------------------------------

    public Task<CloudConsentResult> SetDataConsentAsync(Guid deviceId, bool granted, CancellationToken ct = default)
        => PutRequiredAsync<CloudConsentRequest, CloudConsentResult>(
            $"/api/devices/{deviceId}/data-consent", new CloudConsentRequest(granted), ct);

    // ---- Notifications inbox -------------------------------------------------

    public async Task<IReadOnlyList<CloudNotification>> GetNotificationsAsync(Guid deviceId, CancellationToken ct = default)
        => await GetRequiredAsync<List<CloudNotification>>($"/api/devices/{deviceId}/notifications", ct);

    public async Task MarkNotificationReadAsync(Guid deviceId, Guid notificationId, CancellationToken ct = default)
    {
        // JsonElement accepts any valid JSON reply, including a literal null, since the struct
        // result never fails the null check.
        await PostRequiredAsync<object?, JsonElement>(
            $"/api/devices/{deviceId}/notifications/{notificationId}/read", new object(), ct);
    }

    // ---- Update agent ----------------------------------------------------

    public async Task<JsonElement?> GetLimitedUpdateManifestAsync(Guid deviceId, CancellationToken ct = default)
    {
        try
        {
            // Returned untyped; a 404 becomes null, and any other error status still throws.
            return await GetRequiredAsync<JsonElement>($"/api/devices/{deviceId}/update-manifest", ct);
        }
        catch (CloudApiException ex) when (ex.StatusCode == 404)
        {
            // No manifest for this device.
            return null;
        }
    }

    // ---- Plumbing --------------------------------------------------------

    private async Task<TResponse> GetRequiredAsync<TResponse>(string path, CancellationToken ct)
    {
        // Disposing the request after the send also disposes any content attached to it.
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        return await SendRequiredAsync<TResponse>(request, ct);
    }

    private async Task<TResponse> PostRequiredAsync<TBody, TResponse>(string path, TBody body, CancellationToken ct)
    {
        // The body is serialized with the shared options.
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body, options: JsonOptions) };
        return await SendRequiredAsync<TResponse>(request, ct);
    }

    private async Task<TResponse> PutRequiredAsync<TBody, TResponse>(string path, TBody body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, path) { Content = JsonContent.Create(body, options: JsonOptions) };
        return await SendRequiredAsync<TResponse>(request, ct);
    }

    private async Task<TResponse> SendRequiredAsync<TResponse>(HttpRequestMessage request, CancellationToken ct)
    {
        // Every helper funnels through here, so this one check gates all GET, POST and PUT calls.
        if (!IsEnabled) { throw new InvalidOperationException("Cloud is disabled. Set Cloud:Enabled and Cloud:BaseUrl."); }

        // Calls carry the device's own API key when the keystore holds one.
        var apiKey = fiscalKeyStore.ReadMetadata()?.CloudDeviceApiKey;
        // Metadata is read on each request, so a key stored after redeem or connect is used
        // without rebuilding the client. Null metadata or a blank key sends the request without
        // the header.
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            request.Headers.TryAddWithoutValidation("X-Telrador-Device-Key", apiKey);
        }

        // The default completion option buffers the whole response before returning.
        using var response = await http.SendAsync(request, ct);
        // The body is read before the status check so that error payloads can be parsed.
        var raw = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            var (message, code) = TryError(raw);
            // With neither a JSON error nor raw text, a 503 yields the message "cloud-api 503".
            throw new CloudApiException((int)response.StatusCode, message ?? $"cloud-api {(int)response.StatusCode}", code);
        }

        // An empty body is not valid JSON and throws JsonException here. A literal null for a
        // reference type passes this point as null and is rejected on the next line.
        var result = JsonSerializer.Deserialize<TResponse>(raw, JsonOptions);
        if (result is null) { throw new InvalidOperationException("cloud-api returned an empty body."); }
        return result;
    }

    /// <summary>
    /// A body that parses into CloudErrorBody yields its Error and Code, either of which may be
    /// null. Plain text, HTML or JSON that does not fit the record falls back to the raw text with
    /// no code.
    /// </summary>
    private static (string? Error, string? Code) TryError(string raw)
    {
        try
        {
            var body = JsonSerializer.Deserialize<CloudErrorBody>(raw, JsonOptions);
            return (body?.Error, body?.Code);
        }
        catch (JsonException)
        {
            // An empty body also lands here, because deserializing an empty string throws.
            if (string.IsNullOrWhiteSpace(raw)) { return (null, null); }
            // Caps the message at 200 characters plus an ellipsis, so a 500-character HTML page
            // yields its first 200 characters followed by "…".
            return (raw.Length > 200 ? raw[..200] + "…" : raw, null);
        }
    }
}
