using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelvoBex.Cloud;
using TelvoBex.Features.Modules;
using TelvoBex.Infrastructure.Logging;
using TelvoBex.Infrastructure.Signing;
using TelvoBex.Persistence;
using TelvoBex.Hosting;

namespace TelvoBex.Features.Support;

/// <summary>
/// Client → DalroNix support over the cloud API.
///
/// A ticket the cloud cannot take right now — offline, cloud maintenance, a
/// rate limit, a 5xx, an auth failure or a not-found — is kept in an offline
/// queue and delivered the next time the queue is flushed. The ticket's
/// ClientId is the same across every attempt, so a resend of a ticket the
/// cloud already recorded does not create a second one.
///
/// Only a genuine refusal — any other 4xx answer — is final: retrying the same
/// payload can never succeed, so the report is dropped rather than looped
/// forever. A screenshot that is not valid PNG/JPEG is refused up front.
/// Replies are never queued: a reply needs the conversation to exist in the
/// cloud already, so an operator who is offline is told to try again.
/// </summary>
public sealed class SupportService
{
    /// <summary>Per-call deadline for support traffic: the agent UI renders this
    /// synchronously and must not feel frozen when the cloud is unreachable.</summary>
    public static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Tickets a device may hold waiting for the cloud at once. The
    /// queue is a delivery buffer, not an archive: a support line must not be
    /// able to grow without bound while a device is offline for weeks.</summary>
    public const int MaxQueued = 20;

    /// <summary>Decoded screenshot cap, so the agent refuses before the cloud does.</summary>
    public const int MaxScreenshotBytes = 1_572_864;   // 1.5 MB

    /// <summary>Log text cap per ticket.</summary>
    public const int MaxLogChars = 262_144;

    /// <summary>Longest interval a ticket may attach.</summary>
    public static readonly TimeSpan MaxProblemWindow = TimeSpan.FromHours(24);

    /// <summary>Window used when logs are attached without a start: the
    /// quarter hour before the end.</summary>
    public static readonly TimeSpan DefaultProblemWindow = TimeSpan.FromMinutes(15);

    /// <summary>Slack for a `To` a few minutes ahead of the device clock.</summary>
    public static readonly TimeSpan FutureTolerance = TimeSpan.FromMinutes(5);

    /// <summary>What the operator is told when the cloud cannot be reached.</summary>
    public const string OfflineMessage = "Nuk ka lidhje me DalroNix. Provoni përsëri.";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ICloudClient _cloud;
    private readonly IFiscalKeyStore _keys;
    private readonly TelradorDbContext _db;
    private readonly ModuleState _modules;
    private readonly ILogger<SupportService> _logger;
    private readonly IAgentLogSource? _logSource;

    public SupportService(
        ICloudClient cloud,
        IFiscalKeyStore keys,
        TelradorDbContext db,
        ModuleState modules,
        ILogger<SupportService> logger,
        IAgentLogSource? logSource = null)
    {
        _cloud = cloud;
        _keys = keys;
        _db = db;
        _modules = modules;
        _logger = logger;
        _logSource = logSource;
    }

    /// <summary>The cloud device scoping support traffic, or null when it
    /// cannot be established — cloud disabled, or no device id / API key.
    /// Null means "cannot reach DalroNix", never a guess.</summary>
    private Guid? DeviceIdOrNull()
    {
        if (!_cloud.IsEnabled) return null;
        // Both the device id and a non-blank API key are required. A missing key counts as
        // offline.
        var meta = _keys.ReadMetadata();
        return meta?.CloudDeviceId is { } id
            && !string.IsNullOrWhiteSpace(meta.CloudDeviceApiKey)
            ? id
            : null;
    }

    private Guid DeviceId()
        => DeviceIdOrNull() ?? throw new SupportUnavailableException(OfflineMessage);

    // ---- send -------------------------------------------------------------

    public async Task<SupportCreateResult> CreateAsync(
        SendSupportTicketRequest request, string? sessionOperatorCode, CancellationToken ct = default)
    {
        var payload = Validate(request, sessionOperatorCode);

        // A clientId that is already queued is answered as queued again without storing a second
        // row. This makes a repeated submit of the same ticket idempotent on the device as well as
        // in the cloud.
        if (await _db.Set<SupportOutboxItem>().AnyAsync(x => x.ClientId == payload.ClientId, ct))
            return new SupportCreateResult(true, null, payload.ClientId);

        // Version and plan are always read off this device, never taken from
        // the client.
        payload = payload with
        {
            AppVersion = AppInfo.Version,
            Plan = (await _modules.GetAsync(ct)).Plan,
        };

        // A declared problem window carries the matching part of the agent's
        // own log with it. Read once, identically for the network call and for
        // the queue, so a ticket that waited out an outage still names the
        // incident rather than whatever the agent did afterwards.
        if (request.IncludeLogs && payload.ProblemFrom is { } problemFrom && payload.ProblemTo is { } problemTo)
        {
            payload = payload with { Logs = await ReadLogsAsync(problemFrom, problemTo, ct) };
        }

        // Without a cloud device the ticket goes straight to the queue.
        var deviceId = DeviceIdOrNull();
        // A send failure that is neither permanent nor transient propagates, and the ticket is not
        // queued.
        if (deviceId is not null)
        {
            try
            {
                var created = await WithTimeout(t =>
                    _cloud.CreateSupportTicketAsync(deviceId.Value, payload, t), ct);
                _logger.LogInformation("Support ticket {ClientId} sent.", payload.ClientId);
                return new SupportCreateResult(false, created, null);
            }
            catch (Exception ex) when (IsPermanent(ex))
            {
                // The cast cannot fail, because IsPermanent is true only for a CloudApiException.
                // This filter must stay ahead of the transient one so that a final 4xx is reported
                // to the operator instead of being queued.
                throw new ArgumentException(Refusal((CloudApiException)ex));
            }
            catch (Exception ex) when (IsTransient(ex, ct))
            {
                _logger.LogInformation("Support ticket {ClientId} queued: {Reason}",
                    payload.ClientId, ex.GetType().Name);
            }
        }

        // The cap is checked only on the queue path. A ticket the cloud accepted directly never
        // counts against MaxQueued.
        if (await _db.Set<SupportOutboxItem>().CountAsync(ct) >= MaxQueued)
        {
            throw new SupportQueueFullException(
                $"Ka tashmë {MaxQueued} raportime në radhë që presin lidhjen me DalroNix. Provoni përsëri kur të ketë internet.");
        }

        _db.Add(new SupportOutboxItem
        {
            ClientId = payload.ClientId,
            PayloadJson = JsonSerializer.Serialize(payload, Json),
        });
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Support ticket {ClientId} stored in the queue.", payload.ClientId);
        return new SupportCreateResult(true, null, payload.ClientId);
    }

    /// <summary>The agent's log for the requested interval. A read failure
    /// degrades to a note rather than failing the ticket — a report without
    /// logs is still a report.</summary>
    private async Task<string> ReadLogsAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        if (_logSource is null)
        {
            // No source registered.
            return AgentLogReader.Read(Path.Combine(Path.GetTempPath(), "telrador-no-logs"), from, to, MaxLogChars, ct);
        }
        try
        {
            return await _logSource.ReadWindowAsync(from, to, MaxLogChars, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The returned note is attached as the ticket's log text, so the report still goes
            // out.
            return "# Regjistrat nuk u lexuan: " + ex.GetType().Name;
        }
    }

    /// <summary>Resolve the interval a ticket covers. A ticket without logs and
    /// without bounds has no interval. Otherwise it runs `From`→`To`, with `To`
    /// defaulting to now and `From` to fifteen minutes before `To`.</summary>
    private static (DateTimeOffset? From, DateTimeOffset? To) ProblemWindow(
        SendSupportTicketRequest r, DateTimeOffset now)
    {
        // When logs are requested without bounds, the interval is still resolved, using the
        // defaults.
        if (!r.IncludeLogs && r.ProblemFrom is null && r.ProblemTo is null)
            return (null, null);

        var to = (r.ProblemTo ?? now).ToUniversalTime();
        // The default start is measured from the resolved end, not from now. For example, a To of
        // 10:00 with no From gives 09:45–10:00.
        var from = (r.ProblemFrom ?? to - DefaultProblemWindow).ToUniversalTime();
        if (to < from) throw new ArgumentException("Koha e fillimit nuk mund të jetë pas kohës së mbarimit.");
        // A To up to five minutes past the device clock passes. At now + 6 minutes it is refused.
        if (to > now + FutureTolerance) throw new ArgumentException("Koha e mbarimit nuk mund të jetë në të ardhmen.");
        // The span is measured after both bounds are resolved. From 00:00 to 24:00 passes, but one
        // minute more fails.
        if (to - from > MaxProblemWindow) throw new ArgumentException("Periudha mund të jetë deri në 24 orë.");
        return (from, to);
    }

    private static CloudCreateSupportTicket Validate(SendSupportTicketRequest r, string? sessionOperatorCode)
    {
        // The client's clientId is the idempotency key, so it is required.
        if (r.ClientId is not { } clientId || clientId == Guid.Empty)
            throw new ArgumentException("Raportimi duhet një identifikues (clientId).");

        var subject = (r.Subject ?? "").Trim();
        if (subject.Length is < 3 or > 120)
            throw new ArgumentException("Titulli duhet të ketë 3 deri në 120 shenja.");

        var message = (r.Message ?? "").Trim();
        if (message.Length is < 5 or > 4000)
            throw new ArgumentException("Përshkrimi duhet të ketë 5 deri në 4000 shenja.");

        if (r.RecentErrors is { Length: > 8000 })
            throw new ArgumentException("Teksti i gabimeve ka deri në 8000 shenja.");

        var language = r.Language?.Trim().ToLowerInvariant();
        // An absent or blank language is allowed and is sent as null.
        if (language is not (null or "" or "sq" or "sr" or "en"))
            throw new ArgumentException("Gjuha duhet të jetë sq, sr ose en.");

        var (problemFrom, problemTo) = ProblemWindow(r, DateTimeOffset.UtcNow);

        return new CloudCreateSupportTicket(
            clientId,
            subject,
            message,
            r.Urgent,
            Blank(r.Page),
            Blank(r.OperatorCode) ?? Blank(sessionOperatorCode),
            string.IsNullOrEmpty(language) ? null : language,
            Plan: null,
            AppVersion: null,
            Screenshot: ValidateScreenshot(r.Screenshot),
            RecentErrors: Blank(r.RecentErrors),
            ProblemFrom: problemFrom,
            ProblemTo: problemTo,
            Logs: null);
    }

    /// <summary>Reject a screenshot the cloud would reject, or one too large to
    /// ever deliver — here, rather than as a blob that lands on the outbox and is
    /// permanently dropped later, taking the report it was attached to with it.</summary>
    private static CloudSupportScreenshot? ValidateScreenshot(CloudSupportScreenshot? s)
    {
        if (s is null || string.IsNullOrWhiteSpace(s.DataBase64)) return null;
        var type = (s.ContentType ?? "").Trim().ToLowerInvariant();
        if (type != "image/png" && type != "image/jpeg")
            throw new ArgumentException("Pamja e ekranit duhet të jetë PNG ose JPEG.");
        // This is a cheap pre-check before allocating or decoding. 1,572,864 bytes encode to
        // 1,572,864 × 4 / 3 = 2,097,152 Base64 characters, and the limit allows 8 characters of
        // slack on top. The exact cap is enforced on the decoded length below.
        if (s.DataBase64.Length > 2_097_160)
            throw new ArgumentException("Pamja e ekranit është shumë e madhe (deri në 1.5 MB).");

        // The buffer is sized to the Base64 text length, which always exceeds the decoded length,
        // so TryFromBase64String can never fail just for lack of room. A false result therefore
        // means only that the text is not valid Base64.
        var bytes = new byte[s.DataBase64.Length];
        if (!Convert.TryFromBase64String(s.DataBase64, bytes, out var written))
            throw new ArgumentException("Pamja e ekranit nuk është e vlefshme.");
        if (written > MaxScreenshotBytes)
            throw new ArgumentException("Pamja e ekranit është shumë e madhe (deri në 1.5 MB).");

        // These compare the leading bytes against the standard PNG and JPEG file signatures. The
        // declared content type must match the actual bytes, not just be one of the two allowed
        // types.
        var png = written >= 4 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47;
        var jpeg = written >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
        if (type == "image/png" ? !png : !jpeg)
            throw new ArgumentException("Pamja e ekranit nuk është e vlefshme (PNG ose JPEG).");

        return new CloudSupportScreenshot(type, s.DataBase64);
    }

    // ---- read + reply -----------------------------------------------------

    public async Task<SupportListResult> ListAsync(CancellationToken ct = default)
    {
        // Unsent tickets are on this device already, so they show even offline.
        var pending = await PendingAsync(ct);

        if (DeviceIdOrNull() is not { } deviceId)
            return new SupportListResult([], pending, Offline: true);

        try
        {
            var items = await WithTimeout(t => _cloud.ListSupportTicketsAsync(deviceId, t), ct);
            return new SupportListResult(items, pending, Offline: false);
        }
        catch (Exception ex) when ((ex is HttpRequestException or CloudApiException or OperationCanceledException)
                                   && !ct.IsCancellationRequested)
        {
            return new SupportListResult([], pending, Offline: true);
        }
    }

    public Task<CloudSupportTicket> GetAsync(Guid ticketId, CancellationToken ct = default)
        => Online(deviceId => WithTimeout(t => _cloud.GetSupportTicketAsync(deviceId, ticketId, t), ct), ct);

    public Task<CloudSupportTicket> ReplyAsync(Guid ticketId, SendSupportReplyRequest request, CancellationToken ct = default)
    {
        var message = (request.Message ?? "").Trim();
        if (message.Length is < 1 or > 4000)
            throw new ArgumentException("Përgjigjja duhet të ketë 1 deri në 4000 shenja.");

        // A reply keeps the client's own id when one is given, so the same reply sent twice
        // carries the same id. Without one, a fresh id is generated on every call.
        var reply = new CloudSupportReply(request.ClientId is { } cid && cid != Guid.Empty ? cid : Guid.NewGuid(), message);
        return Online(deviceId => WithTimeout(t => _cloud.ReplySupportTicketAsync(deviceId, ticketId, reply, t), ct), ct);
    }

    /// <summary>Operations that the cloud must run: no silent queue, because a
    /// reply written "on behalf" of a message the operator never saw would be
    /// worse than an error.</summary>
    private async Task<T> Online<T>(Func<Guid, Task<T>> call, CancellationToken ct)
    {
        var deviceId = DeviceId();
        try
        {
            return await call(deviceId);
        }
        catch (CloudApiException ex) when (ex.StatusCode == 404)
        {
            throw new SupportNotFoundException("Raportimi nuk u gjet.");
        }
        catch (CloudApiException ex) when (ex.StatusCode == 400)
        {
            throw new ArgumentException(Refusal(ex));
        }
        catch (Exception ex) when (IsTransient(ex, ct) || ex is CloudApiException)
        {
            throw new SupportUnavailableException(OfflineMessage);
        }
    }

    // ---- queue ------------------------------------------------------------

    private async Task<List<SupportPendingDto>> PendingAsync(CancellationToken ct)
    {
        var rows = await _db.Set<SupportOutboxItem>().AsNoTracking().ToListAsync(ct);
        var result = new List<SupportPendingDto>();
        // Pending tickets are listed oldest first, the same order FlushAsync sends them in.
        foreach (var row in rows.OrderBy(x => x.CreatedAt))
        {
            // An unreadable row is still listed with an empty subject, so the operator can see it
            // is waiting.
            var payload = TryRead(row);
            result.Add(new SupportPendingDto(
                row.ClientId,
                payload?.Subject ?? "",
                payload?.Urgent ?? false,
                row.CreatedAt));
        }
        return result;
    }

    private static CloudCreateSupportTicket? TryRead(SupportOutboxItem row)
    {
        // Only malformed JSON maps to null. FlushAsync drops such rows instead of retrying them.
        try { return JsonSerializer.Deserialize<CloudCreateSupportTicket>(row.PayloadJson, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Resend every queued ticket, oldest first. Stops at the first transient
    /// failure so a still-down cloud is not hammered with the whole queue; a
    /// queued ticket the cloud refuses for good, or one that cannot be read,
    /// is dropped instead of being retried forever.
    /// </summary>
    public async Task<int> FlushAsync(CancellationToken ct = default)
    {
        if (DeviceIdOrNull() is not { } deviceId) return 0;

        var sent = 0;
        var rows = await _db.Set<SupportOutboxItem>().ToListAsync(ct);
        // The loop iterates over a separate list, because rows are removed and saved inside it.
        // Each removal is saved on its own, so a later failure never undoes earlier deliveries.
        foreach (var item in rows.OrderBy(x => x.CreatedAt).ToList())
        {
            var payload = TryRead(item);
            if (payload is null)
            {
                _logger.LogWarning("Support ticket {ClientId} in the queue is unreadable and was dropped.", item.ClientId);
                _db.Remove(item);
                await _db.SaveChangesAsync(ct);
                continue;
            }

            try
            {
                await WithTimeout(t => _cloud.CreateSupportTicketAsync(deviceId, payload, t), ct);
                _db.Remove(item);
                await _db.SaveChangesAsync(ct);
                sent++;
                _logger.LogInformation("Queued support ticket {ClientId} sent.", item.ClientId);
            }
            catch (Exception ex) when (IsPermanent(ex))
            {
                _logger.LogWarning(
                    "DalroNix refused support ticket {ClientId} ({Status}); it is removed from the queue.",
                    item.ClientId, ((CloudApiException)ex).StatusCode);
                _db.Remove(item);
                await _db.SaveChangesAsync(ct);
            }
            catch (Exception ex) when (IsTransient(ex, ct))
            {
                item.Attempts++;
                item.LastError = ex is CloudApiException api ? $"HTTP {api.StatusCode}" : ex.GetType().Name;
                // The attempt count and error are saved even when the caller's token is already
                // cancelled. Otherwise a cancelled flush would lose the record of the failure.
                await _db.SaveChangesAsync(CancellationToken.None);
                // Processing stops at the first transient failure. Later tickets keep their place
                // and are tried on the next flush, oldest first.
                break;
            }
        }
        return sent;
    }

    public Task<bool> HasPendingAsync(CancellationToken ct = default)
        => _db.Set<SupportOutboxItem>().AnyAsync(ct);

    // ---- helpers ----------------------------------------------------------

    private static async Task<T> WithTimeout<T>(Func<CancellationToken, Task<T>> call, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends the call at CallTimeout or at the caller's cancellation,
        // whichever comes first. Callers tell the two apart by checking the caller's own token.
        cts.CancelAfter(CallTimeout);
        return await call(cts.Token);
    }

    /// <summary>The cloud answered, and no amount of retrying changes the answer.</summary>
    private static bool IsPermanent(Exception ex)
    {
        // Any answer outside 400–499 is never permanent, and neither is a non-API exception.
        if (ex is not CloudApiException api || api.StatusCode is < 400 or >= 500) return false;
        // 401, 403, 404, 408 and 429 are left to IsTransient. For example, 422 is final, while 404
        // is retried later.
        return api.StatusCode is not (401 or 403 or 404 or 408 or 429);
    }

    /// <summary>Worth keeping the ticket for later delivery: the cloud could not be
    /// reached, timed out, was busy or is down (5xx, 408, 429), or cannot currently
    /// take this device's report (401, 403, 404).
    /// A refusal that can never succeed is what <see cref="IsPermanent"/> is for.</summary>
    private static bool IsTransient(Exception ex, CancellationToken ct)
    {
        // A cancelled caller token is never transient, so the cancellation propagates instead of
        // queueing the ticket. An OperationCanceledException while the caller's token is still
        // live comes from the CallTimeout in WithTimeout and counts as unreachable.
        if (ex is HttpRequestException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
            return true;
        return ex is CloudApiException api
               && api.StatusCode is >= 500 or 429 or 401 or 403 or 404 or 408;
    }

    private static string Refusal(CloudApiException ex)
        => !string.IsNullOrWhiteSpace(ex.Message) && !ex.Message.StartsWith("cloud-api ", StringComparison.Ordinal)
            ? ex.Message
            : "DalroNix e refuzoi raportimin. Kontrolloni të dhënat.";

    /// <summary>
    /// Blank and whitespace-only values become null, and all others are trimmed.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
