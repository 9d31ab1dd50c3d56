using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelvoBex.Application.Auth;
using TelvoBex.Application.Catalog;
using TelvoBex.Application.Coupons;
using TelvoBex.Application.Setup;

namespace TelvoBex.Features.Accounting.TelradorLink;

/// <summary>
/// Reads a running TELRADOR instance over HTTP through the named client <see cref="ClientName"/>.
///
/// The only state it keeps is one bearer token, tied to the credentials that earned it.
/// It logs in again when there is no token, when the token belongs to other credentials,
/// when the token is within five minutes of expiring, or when the token is refused once.
/// </summary>
public sealed class TelradorLinkClient
{
    public const string ClientName = "telrador-link";
    /// <summary>
    /// The take parameter sent to /coupons/recent; only the newest this many receipts are read per
    /// pull.
    /// </summary>
    public const int RecentCouponsMax = 300;

    /// <summary>camelCase, enums by name.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<TelradorLinkClient> _logger;

    // The only state: the current bearer (keyed to the credentials it was earned
    // with) and when it expires.
    private readonly object _gate = new();
    private string? _token;
    private string? _tokenKey;          // TelradorLinkCredentials.Key the token belongs to
    private DateTimeOffset _tokenExpires;

    public TelradorLinkClient(IHttpClientFactory httpFactory, ILogger<TelradorLinkClient> logger)
    {
        _httpFactory = httpFactory;
        _logger = logger;
    }

    // ---------------------------------------------------------------------
    // /setup/business, /catalog/*, /coupons/recent
    //
    // An empty answer for the business or the catalog reference is an error. An
    // empty answer for articles or coupons is an empty list.
    // ---------------------------------------------------------------------

    public async Task<BusinessDto?> ReadBusinessAsync(TelradorLinkCredentials link, CancellationToken ct)
    {
        var dto = await GetAsync<BusinessDto>(link, "/api/setup/business", ct);
        if (dto is null)
            throw new TelradorLinkException("TELRADOR nuk ka biznes të regjistruar.", TelradorLinkFailure.Protocol);
        return dto;
    }

    public async Task<CatalogReferenceDto?> ReadReferenceAsync(TelradorLinkCredentials link, CancellationToken ct)
    {
        var dto = await GetAsync<CatalogReferenceDto>(link, "/api/catalog/reference?activeOnly=false", ct);
        if (dto is null)
            throw new TelradorLinkException("TELRADOR nuk ktheu katalogun.", TelradorLinkFailure.Protocol);
        return dto;
    }

    public async Task<IReadOnlyList<ArticleDto>> ReadArticlesAsync(TelradorLinkCredentials link, CancellationToken ct)
        => await GetAsync<List<ArticleDto>>(link, "/api/catalog/articles?activeOnly=false", ct) ?? new List<ArticleDto>();

    public async Task<IReadOnlyList<CouponDto>> ReadRecentCouponsAsync(TelradorLinkCredentials link, CancellationToken ct)
        => await GetAsync<List<CouponDto>>(link, $"/api/coupons/recent?take={RecentCouponsMax}", ct) ?? new List<CouponDto>();

    // ---------------------------------------------------------------------
    // Forgets any remembered bearer and logs in again right away.
    // ---------------------------------------------------------------------

    public async Task SignInFreshAsync(TelradorLinkCredentials link, CancellationToken ct)
    {
        Forget();
        await EnsureTokenAsync(link, ct);
    }

    /// <summary>Drops the remembered bearer so the next call logs in again.</summary>
    public void Forget()
    {
        lock (_gate)
        {
            _token = null;
            _tokenKey = null;
        }
    }

    // ---------------------------------------------------------------------
    // HTTP plumbing
    // ---------------------------------------------------------------------

    /// <summary>GET with the remembered bearer; one retry on 401 after a re-login.</summary>
    private async Task<T?> GetAsync<T>(TelradorLinkCredentials link, string path, CancellationToken ct)
    {
        // At most two passes: the second runs only after a 401 on the first, and a second 401
        // throws.
        for (var attempt = 0; ; attempt++)
        {
            var token = await EnsureTokenAsync(link, ct);
            // Request and response are disposed at the end of each pass, so a retry builds a fresh
            // request rather than resending a used one.
            using var request = new HttpRequestMessage(HttpMethod.Get, Build(link, path));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var response = await SendAsync(request, ct);
            // A 401 here may mean the remembered bearer went stale before its stated expiry;
            // forgetting it makes EnsureTokenAsync log in again on the retry.
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                Forget();    // token revoked or expired early: log in once more
                continue;
            }
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new TelradorLinkException("TELRADOR nuk e pranon hyrjen e Kontabilistit.", TelradorLinkFailure.AuthFailed);
            if (response.StatusCode == HttpStatusCode.Forbidden)
                throw new TelradorLinkException("Roli i këtij operatori nuk lejon leximin e TELRADOR. Përdorni një operator me rolin Kontabilist.", TelradorLinkFailure.Rejected);
            if (!response.IsSuccessStatusCode)
                throw new TelradorLinkException($"TELRADOR ktheu {(int)response.StatusCode} për {path}.", TelradorLinkFailure.Rejected);

            try
            {
                // A JSON null body yields null here; the callers turn that into an error or an
                // empty list.
                return await response.Content.ReadFromJsonAsync<T>(Json, ct);
            }
            catch (JsonException ex)
            {
                throw new TelradorLinkException("TELRADOR ktheu një përgjigje që nuk kuptohet (" + path + ").", TelradorLinkFailure.Protocol, inner: ex);
            }
        }
    }

    /// <summary>
    /// The bearer for these credentials, logging in only when there is no live one for
    /// them. The login response's own bearer is reused for every read that follows.
    /// </summary>
    private async Task<string> EnsureTokenAsync(TelradorLinkCredentials link, CancellationToken ct)
    {
        lock (_gate)
        {
            // The five-minute margin keeps a bearer from expiring mid-request; one expiring in
            // four minutes is treated as gone and replaced.
            if (_token is not null
                && _tokenKey == link.Key
                && _tokenExpires > DateTimeOffset.UtcNow.AddMinutes(5))
                return _token;
        }

        // Two concurrent callers can both miss the cache and both log in; the lock only guards the
        // fields, and the later login's bearer wins.
        using var request = new HttpRequestMessage(HttpMethod.Post, Build(link, "/api/auth/login"))
        {
            Content = new ByteArrayContent(
                JsonSerializer.SerializeToUtf8Bytes(new LoginRequest(link.Code, link.Pin), Json))
            {
                Headers = { ContentType = new MediaTypeHeaderValue("application/json") },
            },
        };

        using var response = await SendAsync(request, ct);
        // A 401 on login means the code or PIN is wrong, so it is not retried, unlike a 401 on a
        // read.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new TelradorLinkException("Kodi ose PIN-i i Kontabilistit nuk pranohet nga TELRADOR.", TelradorLinkFailure.AuthFailed);
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            // Without a Retry-After delta the lockout is assumed to be one minute; 90 seconds
            // shows as "2 min" because the minutes are rounded up.
            var retry = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromMinutes(1);
            throw new TelradorLinkException(
                $"TELRADOR e ka bllokuar këtë kod pas provave të gabuara. Provoni pas {Math.Ceiling(retry.TotalMinutes)} min.",
                TelradorLinkFailure.Locked, retry);
        }
        if (!response.IsSuccessStatusCode)
            throw new TelradorLinkException($"TELRADOR nuk e lejoi hyrjen ({(int)response.StatusCode}).", TelradorLinkFailure.Rejected);

        LoginResponse? body;
        try
        {
            body = await response.Content.ReadFromJsonAsync<LoginResponse>(Json, ct);
        }
        catch (JsonException ex)
        {
            throw new TelradorLinkException("TELRADOR ktheu një përgjigje hyrjeje që nuk kuptohet.", TelradorLinkFailure.Protocol, inner: ex);
        }
        if (body is null || string.IsNullOrWhiteSpace(body.Token))
            throw new TelradorLinkException("TELRADOR nuk ktheu një sesion.", TelradorLinkFailure.Protocol);

        lock (_gate)
        {
            // Token, key and expiry are set together under the lock so a reader never pairs one
            // login's bearer with another's key.
            _token = body.Token;
            _tokenKey = link.Key;
            _tokenExpires = body.ExpiresAt;
        }
        return body.Token;
    }

    /// <summary>
    /// Sends through the named client. A transport failure that is not the caller's own
    /// cancellation becomes an <see cref="TelradorLinkFailure.Unreachable"/> refusal.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            return await _httpFactory.CreateClient(ClientName)
                .SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException && !ct.IsCancellationRequested)
        {
            // Only the scheme, host and port are logged, never the path or query.
            _logger.LogInformation("TELRADOR link: {Url} did not answer ({Reason}).", request.RequestUri?.GetLeftPart(UriPartial.Authority), ex.GetType().Name);
            throw new TelradorLinkException("TELRADOR nuk u arrit. Kontrolloni që DalroNix TELRADOR është hapur dhe që adresa është e saktë.", TelradorLinkFailure.Unreachable, inner: ex);
        }
    }

    private static Uri Build(TelradorLinkCredentials link, string path)
        => new Uri(new Uri(link.Url.TrimEnd('/') + "/"), path.TrimStart('/'));
}
