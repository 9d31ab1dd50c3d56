using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelvoBex.Application.Catalog;
using TelvoBex.Application.Coupons;
using TelvoBex.Application.Setup;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Accounting.TelradorLink;

/// <summary>The parameters of one login - where the other instance is and who is asking.</summary>
public sealed record TelradorLinkCredentials(string Url, string Code, string Pin)
{
    /// <summary>Identifies one set of credentials, so a remembered bearer is never reused for another.</summary>
    public string Key => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Url}\n{Code}\n{Pin}")));

    /// <summary>
    /// The PIN is masked so logging the record never prints it.
    /// </summary>
    public override string ToString() => $"TelradorLinkCredentials({Url}, {Code}, ****)";
}

/// <summary>What the settings screen shows about the link.</summary>
public sealed record TelradorLinkDto(string TelradorUrl, string OperatorCode, bool HasPin, DateTimeOffset? LastSyncAt, string? LastError, int Coupons, int Articles);

/// <summary>The body of <c>PUT /api/accounting/link</c>. A blank PIN keeps the one already stored.</summary>
public sealed record SaveTelradorLinkRequest(string? TelradorUrl, string? OperatorCode, string? Pin);

/// <summary>The answer of <c>POST /api/accounting/link/test</c>: whom the link reached, or why not.</summary>
public sealed record TelradorLinkTestResult(bool Ok, string? BusinessName, ulong? Nui, string? Error);

/// <summary>What one pull brought in: coupons and articles, with the errors and warnings met on the way.</summary>
public sealed record TelradorSyncResult(
    int Imported,
    int Updated,
    int Skipped,
    IReadOnlyList<string> Errors,
    int ArticlesNew,
    int ArticlesChanged,
    IReadOnlyList<string> Warnings);

/// <summary>The link has no address, operator code or PIN yet. The message is for the operator.</summary>
public sealed class TelradorLinkNotConfiguredException(string message) : Exception(message);

/// <summary>
/// The accounting edition's link to a TELRADOR till: keeps the single settings row (the PIN only in
/// protected form), tests the sign-in, and runs a pull through <see cref="TelradorImporter"/>,
/// recording when it last succeeded and why it last failed.
/// </summary>
public sealed class TelradorLinkService
{
    private const string NotConfigured = "Lidhja me TELRADOR nuk është konfiguruar: plotësoni adresën, kodin dhe PIN-in e Kontabilistit.";

    private readonly TelradorDbContext _db;
    private readonly TelradorLinkClient _client;
    private readonly TelradorImporter _importer;
    private readonly IDataAtRestProtector _protector;
    private readonly ITelradorClock _clock;
    private readonly ILogger<TelradorLinkService> _log;

    public TelradorLinkService(TelradorDbContext db, TelradorLinkClient client, TelradorImporter importer,
        IDataAtRestProtector protector, ITelradorClock clock, ILogger<TelradorLinkService> logger)
    {
        _db = db;
        _client = client;
        _importer = importer;
        _protector = protector;
        _clock = clock;
        _log = logger;
    }

    public async Task<TelradorLinkDto> GetAsync(CancellationToken ct = default)
    {
        var s = await _db.Set<TelradorLinkSetting>().AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1, ct);
        var coupons = await _db.Set<TelradorImport>().CountAsync(x => x.Kind == TelradorImport.KindCoupon, ct);
        var articles = await _db.Set<TelradorImport>().CountAsync(x => x.Kind == TelradorImport.KindArticle, ct);
        return new TelradorLinkDto(
            s?.TelradorUrl ?? "", s?.OperatorCode ?? "", !string.IsNullOrEmpty(s?.PinProtected),
            s?.LastSyncAt, s?.LastError, coupons, articles);
    }

    public async Task<bool> IsConfiguredAsync(CancellationToken ct = default)
    {
        var s = await _db.Set<TelradorLinkSetting>().AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1, ct);
        return s is not null && !string.IsNullOrWhiteSpace(s.TelradorUrl)
            && !string.IsNullOrWhiteSpace(s.OperatorCode) && !string.IsNullOrEmpty(s.PinProtected);
    }

    public async Task<TelradorLinkDto> SaveAsync(SaveTelradorLinkRequest request, Guid operatorId, CancellationToken ct = default)
    {
        var url = (request.TelradorUrl ?? "").Trim().TrimEnd('/');
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("Adresa e TELRADOR duhet të jetë http(s)://… (p.sh. http://192.168.1.20:5080).");
        var code = (request.OperatorCode ?? "").Trim();
        if (code.Length is 0 or > 32)
            throw new ArgumentException("Shkruani kodin e operatorit Kontabilist në TELRADOR.");
        var pin = (request.Pin ?? "").Trim();

        var s = await _db.Set<TelradorLinkSetting>().FirstOrDefaultAsync(x => x.Id == 1, ct);
        if (s is null)
        {
            s = new TelradorLinkSetting();
            _db.Add(s);
        }
        // A blank PIN keeps the stored one; the first save needs one.
        if (pin.Length == 0 && string.IsNullOrEmpty(s.PinProtected))
            throw new ArgumentException("Shkruani PIN-in e operatorit Kontabilist.");

        var changed = s.TelradorUrl != url || s.OperatorCode != code || pin.Length > 0;
        s.TelradorUrl = url;
        s.OperatorCode = code;
        if (pin.Length > 0)
            s.PinProtected = _protector.ProtectString(pin);
        if (changed)
        {
            // New credentials: the last outcome belonged to the old ones.
            s.LastError = null;
            _client.Forget();
        }
        s.UpdatedAt = _clock.UtcNow;
        _db.AuditLogs.Add(new AuditLog
        {
            Action = "TelradorLink.Save",
            EntityType = "TelradorLink",
            OperatorId = operatorId,
            Details = $"url={url}; code={code}; pin={(pin.Length > 0 ? "changed" : "kept")}",
            At = _clock.UtcNow,
        });
        await _db.SaveChangesAsync(ct);
        return await GetAsync(ct);
    }

    public async Task<TelradorLinkTestResult> TestAsync(CancellationToken ct = default)
    {
        var link = await CredentialsAsync(ct);
        try
        {
            await _client.SignInFreshAsync(link, ct);
            var business = await _client.ReadBusinessAsync(link, ct);
            return new TelradorLinkTestResult(true, business?.Name, business?.Nui, null);
        }
        catch (TelradorLinkException ex)
        {
            return new TelradorLinkTestResult(false, null, null, ex.Message);
        }
    }

    /// <summary>
    /// One pull. <paramref name="fresh"/> signs in again before reading. A refusal from TELRADOR is
    /// recorded as the link's last error and returned in <see cref="TelradorSyncResult.Errors"/>.
    /// </summary>
    public async Task<TelradorSyncResult> SyncAsync(bool fresh, CancellationToken ct = default)
    {
        var link = await CredentialsAsync(ct);
        var s = await _db.Set<TelradorLinkSetting>().FirstAsync(x => x.Id == 1, ct);
        s.LastAttemptAt = _clock.UtcNow;
        try
        {
            if (fresh)
                await _client.SignInFreshAsync(link, ct);
            var result = await _importer.PullAsync(link, ct);
            // The importer clears the change tracker, so the link row is read again before it is written.
            s = await _db.Set<TelradorLinkSetting>().FirstAsync(x => x.Id == 1, ct);
            s.LastSyncAt = _clock.UtcNow;
            s.LastError = result.Errors.Count > 0 ? Clip(string.Join(" ", result.Errors)) : null;
            await _db.SaveChangesAsync(ct);
            return result;
        }
        catch (TelradorLinkException ex)
        {
            _log.LogWarning("TELRADOR link: pull refused ({Kind}).", ex.Kind);
            // The import may have left tracked changes half-way; only the link row is written.
            _db.ChangeTracker.Clear();
            var row = await _db.Set<TelradorLinkSetting>().FirstAsync(x => x.Id == 1, CancellationToken.None);
            row.LastAttemptAt = _clock.UtcNow;
            row.LastError = Clip(ex.Message);
            await _db.SaveChangesAsync(CancellationToken.None);
            return new TelradorSyncResult(0, 0, 0, [ex.Message], 0, 0, []);
        }
    }

    private async Task<TelradorLinkCredentials> CredentialsAsync(CancellationToken ct)
    {
        var s = await _db.Set<TelradorLinkSetting>().AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1, ct);
        if (s is null || string.IsNullOrWhiteSpace(s.TelradorUrl) || string.IsNullOrWhiteSpace(s.OperatorCode)
            || string.IsNullOrEmpty(s.PinProtected))
            throw new TelradorLinkNotConfiguredException(NotConfigured);
        try
        {
            return new TelradorLinkCredentials(s.TelradorUrl, s.OperatorCode, _protector.UnprotectString(s.PinProtected));
        }
        catch (CryptographicException)
        {
            // The PIN was protected with another machine's key (a database moved to this PC).
            throw new TelradorLinkNotConfiguredException("PIN-i i ruajtur nuk lexohet në këtë PC: shkruajeni përsëri te lidhja me TELRADOR.");
        }
    }

    private static string Clip(string s) => s.Length > 500 ? s[..500] : s;
}
