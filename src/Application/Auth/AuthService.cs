/*
 * Authenticates operators by code and PIN, issues random session tokens held in the session store,
 * and lets a live session change its PIN or name. Login and PIN change share the attempt limiter
 * under a "login:" key plus the lowercased code, so failures from either count toward one lock.
 * Every token-based call first goes through ResolveLiveSessionAsync, which drops expired tokens
 * and tokens whose operator is missing or inactive, and refreshes the name and PIN flag from the
 * database. Audit rows and security events are only staged on the context, and each public path
 * commits them with a single SaveChangesAsync.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using TelvoBex.Domain.Entities;
using TelvoBex.Domain.Enums;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Application.Auth;

public sealed class AuthService : IAuthService
{
    private readonly TelradorDbContext _db;
    private readonly IAuthSessionStore _sessions;
    private readonly ITelradorClock _clock;
    private readonly IOptions<AuthOptions> _options;
    /// <summary>
    /// Counts failures per string key and reports whether a key is locked.
    /// </summary>
    private readonly AttemptLimiter _limiter;

    public AuthService(
        TelradorDbContext db,
        IAuthSessionStore sessions,
        ITelradorClock clock,
        IOptions<AuthOptions> options,
        AttemptLimiter limiter)
    {
        _db = db;
        _sessions = sessions;
        _clock = clock;
        _options = options;
        _limiter = limiter;
    }

    public async Task<LoginResponse?> LoginAsync(LoginRequest request, CancellationToken ct = default)
    {
        // A blank code or PIN returns null before the limiter is touched, so such requests are
        // neither counted nor audited.
        if (string.IsNullOrWhiteSpace(request.Code) || string.IsNullOrWhiteSpace(request.Pin))
            return null;

        string code = request.Code.Trim();
        // The code is trimmed and then lowercased, so " AB01 " and "ab01" both give "login:ab01"
        // and share one failure count.
        var key = "login:" + code.ToLowerInvariant();
        // An existing lock throws before any database query, so locked attempts write no audit
        // row.
        if (_limiter.LockedFor(key) is { } locked)
            throw new AttemptsLockedException(locked);

        IQueryable<Operator> q = _db.Operators.AsQueryable().Where(x => x.Code == code && x.IsActive);
        // Without a business id, a code used by active operators in several businesses yields more
        // than one match.
        if (request.BusinessId is { } businessId)
            q = q.Where(x => x.BusinessId == businessId);

        var matches = await q.ToListAsync(ct);
        // Zero matches and several matches fail the same way; the audit entry has no operator id
        // and records the typed code.
        if (matches.Count != 1)
        {
            _limiter.Failure(key);
            await WriteAuditAsync(null, "Auth.LoginFailed", code, ct);
            await _db.SaveChangesAsync(ct);
            return null;
        }

        Operator op = matches[0];
        if (!PinHasher.Verify(request.Pin, op.PinHash))
        {
            _limiter.Failure(key);
            await WriteAuditAsync(op.Id, "Auth.LoginFailed", op.Code, ct);
            NoteSystemLogin(op, "SystemLoginFailed");
            // Checked after Failure so the event marks the attempt that brought on the lock; it is
            // added for any role, unlike the system-only login events.
            if (_limiter.LockedFor(key) is { })
                AddSecurityEvent(op.Code, "LoginLocked");
            await _db.SaveChangesAsync(ct);
            return null;
        }

        _limiter.Success(key);
        // Pruning on each successful login keeps stale sessions from piling up in the store.
        _sessions.RemoveExpired(_clock.UtcNow);
        // Keeps the session length between 1 and 168 hours; a configured 0 gives 1 hour, 200 gives
        // 168, and the default 12 stays 12.
        int hours = Math.Clamp(_options.Value.SessionHours, 1, 168);
        DateTimeOffset expires = _clock.UtcNow.AddHours(hours);
        string token = CreateToken();
        // Role is normalized once here and never refreshed, because it is init-only and
        // ResolveLiveSessionAsync updates only the name and PIN flag.
        var session = new AuthSession
        {
            Token = token,
            OperatorId = op.Id,
            BusinessId = op.BusinessId,
            Code = op.Code,
            Name = op.Name,
            DisplayName = op.DisplayName,
            Role = OperatorRoles.Normalize(op.Role),
            ExpiresAt = expires,
            MustChangePin = op.MustChangePin,
        };
        _sessions.Put(session);
        await WriteAuditAsync(op.Id, "Auth.Login", op.Code, ct);
        NoteSystemLogin(op, "SystemLoginSucceeded");
        await _db.SaveChangesAsync(ct);
        return new LoginResponse(token, expires, ToDto(session), null);
    }

    public Task LogoutAsync(string? token, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token))
            return Task.CompletedTask;

        // The session is read before removal so the audit entry can name the operator; an unknown
        // token is removed silently, with no audit and no save.
        var removed = _sessions.Get(token);
        _sessions.Remove(token);
        if (removed is not null)
        {
            _db.AuditLogs.Add(new AuditLog
            {
                OperatorId = removed.OperatorId,
                Action = "Auth.Logout",
                EntityType = "Operator",
                EntityId = removed.OperatorId.ToString(),
                Details = removed.Code,
                At = _clock.UtcNow,
            });
            // The save task is returned directly because the method is not async.
            return _db.SaveChangesAsync(ct);
        }

        return Task.CompletedTask;
    }

    public async Task<SessionInfoDto?> GetSessionAsync(string? token, CancellationToken ct = default)
    {
        // Blank, expired or deactivated sessions give null; DeniedPermissions is always null here.
        var session = await ResolveLiveSessionAsync(token, ct);
        return session is null
            ? null
            : new SessionInfoDto(session.Token, session.ExpiresAt, ToDto(session), null);
    }

    public async Task<SessionInfoDto?> ChangePinAsync(
        string? token, ChangePinRequest request, CancellationToken ct = default)
    {
        var session = await ResolveLiveSessionAsync(token, ct);
        if (session is null) return null;

        // These checks run before any database read: both PINs present, a new PIN of at least 4
        // characters, and a new PIN that differs from the current one by ordinal comparison.
        if (string.IsNullOrWhiteSpace(request.CurrentPin) || string.IsNullOrWhiteSpace(request.NewPin))
            throw new ArgumentException("CurrentPin and NewPin are required.");
        if (request.NewPin.Length < 4)
            throw new ArgumentException("NewPin must be at least 4 characters.");
        if (request.NewPin == request.CurrentPin)
            throw new ArgumentException("NewPin must be different from CurrentPin.");

        // Loaded with tracking, so the PinHash and flag changes below are written by
        // SaveChangesAsync.
        var op = await _db.Operators.FirstOrDefaultAsync(x => x.Id == session.OperatorId, ct);
        if (op is null || !op.IsActive)
        {
            // The token cannot be null here, because ResolveLiveSessionAsync returns null for
            // blank tokens.
            _sessions.Remove(token!);
            return null;
        }

        // System-role accounts cannot change their PIN through this path.
        if (OperatorRoles.IsSystem(op.Role))
            throw new InvalidOperationException("PIN-i i llogarive DalroNix dhe ATK nuk ndryshohet nga arka.");

        // Uses the same key as login, so wrong current PINs count toward the login lock, and a
        // locked login also blocks PIN change.
        var key = "login:" + op.Code.ToLowerInvariant();
        if (_limiter.LockedFor(key) is { } locked)
            throw new AttemptsLockedException(locked);

        // A wrong PIN records a failure and throws; nothing is audited or saved on this path.
        if (!PinHasher.Verify(request.CurrentPin, op.PinHash))
        {
            _limiter.Failure(key);
            throw new InvalidOperationException("Current PIN is incorrect.");
        }

        _limiter.Success(key);
        op.PinHash = PinHasher.Hash(request.NewPin);
        op.MustChangePin = false;
        // Updating the stored session clears the must-change flag for later requests without a new
        // login.
        session.MustChangePin = false;
        _sessions.Put(session);

        _db.AuditLogs.Add(new AuditLog
        {
            OperatorId = op.Id,
            Action = "Auth.ChangePin",
            EntityType = "Operator",
            EntityId = op.Id.ToString(),
            Details = op.Code,
            At = _clock.UtcNow,
        });
        await _db.SaveChangesAsync(ct);

        return new SessionInfoDto(session.Token, session.ExpiresAt, ToDto(session), null);
    }

    public async Task<SessionInfoDto?> ChangeNameAsync(
        string? token, ChangeNameRequest request, CancellationToken ct = default)
    {
        var session = await ResolveLiveSessionAsync(token, ct);
        if (session is null) return null;

        // A null name becomes empty; after trimming it must have 1 to 80 characters.
        var name = (request.Name ?? "").Trim();
        if (name.Length == 0)
            throw new ArgumentException("Shkruani emrin.");
        if (name.Length > 80)
            throw new ArgumentException("Emri është shumë i gjatë (deri në 80 shenja).");

        var op = await _db.Operators.FirstOrDefaultAsync(x => x.Id == session.OperatorId, ct);
        if (op is null || !op.IsActive)
        {
            _sessions.Remove(token!);
            return null;
        }

        // Only the normalized roles "Admin" and "Administrator" may rename themselves; every other
        // role throws.
        var role = OperatorRoles.Normalize(op.Role);
        switch (role)
        {
            case "Admin":
            case "Administrator":
                break;
            default:
                throw new InvalidOperationException(
                    "Emrin jua ndryshon administratori i biznesit te Operatorët.");
        }

        // A null DisplayName keeps the stored one, a blank or whitespace one clears it to null,
        // and anything else is trimmed; "  " gives null, and at most 60 characters are allowed.
        string? displayName = request.DisplayName is null
            ? op.DisplayName
            : request.DisplayName.Trim().Length == 0
                ? null
                : request.DisplayName.Trim();
        if (displayName is not null && displayName.Length > 60)
            throw new ArgumentException("Emri në sistem është shumë i gjatë (deri në 60 shenja).");

        // Kept for the audit detail, which reads like "AB01: old -> new".
        var previousName = op.Name;
        op.Name = name;
        op.DisplayName = displayName;
        session.Name = name;
        session.DisplayName = displayName;
        _sessions.Put(session);

        _db.AuditLogs.Add(new AuditLog
        {
            OperatorId = op.Id,
            Action = "Auth.ChangeName",
            EntityType = "Operator",
            EntityId = op.Id.ToString(),
            Details = $"{op.Code}: {previousName} -> {name}",
            At = _clock.UtcNow,
        });
        await _db.SaveChangesAsync(ct);

        return new SessionInfoDto(session.Token, session.ExpiresAt, ToDto(session), null);
    }

    /// <summary>
    /// Blank tokens, expired sessions and sessions whose operator is missing or inactive all yield
    /// null; the latter two are also removed from the store.
    /// </summary>
    private async Task<AuthSession?> ResolveLiveSessionAsync(string? token, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        _sessions.RemoveExpired(_clock.UtcNow);
        var session = _sessions.Get(token);
        // Rechecked after RemoveExpired; because of <=, a session expiring exactly now counts as
        // expired.
        if (session is null || session.ExpiresAt <= _clock.UtcNow)
        {
            if (session is not null) _sessions.Remove(token);
            return null;
        }

        // AsNoTracking, since this read only refreshes session fields; the change methods load the
        // operator again with tracking.
        var op = await _db.Operators.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == session.OperatorId && x.IsActive, ct);
        if (op is null)
        {
            _sessions.Remove(token);
            return null;
        }

        // Picks up PIN-flag and name changes made elsewhere; DisplayName and Role are not
        // refreshed here.
        session.MustChangePin = op.MustChangePin;
        session.Name = op.Name;
        return session;
    }

    /// <summary>
    /// Login success and failure events are recorded only for system-role operators.
    /// </summary>
    private void NoteSystemLogin(Operator op, string kind)
    {
        if (!OperatorRoles.IsSystem(op.Role)) return;
        AddSecurityEvent(op.Code, kind);
    }

    private void AddSecurityEvent(string code, string kind)
    {
        // Each event records the host machine name; it is only staged, and the caller saves it.
        _db.SecurityEvents.Add(new SecurityEvent
        {
            Kind = kind,
            OperatorCode = code,
            MachineName = Environment.MachineName,
            OccurredAt = _clock.UtcNow,
        });
    }

    /// <summary>
    /// Only stages the row, which each caller commits with its own SaveChangesAsync; EntityId is
    /// null when no operator was matched.
    /// </summary>
    private async Task WriteAuditAsync(
        Guid? operatorId, string action, string? details, CancellationToken ct)
    {
        _db.AuditLogs.Add(new AuditLog
        {
            OperatorId = operatorId,
            Action = action,
            EntityType = "Operator",
            EntityId = operatorId?.ToString(),
            Details = details,
            At = _clock.UtcNow,
        });
        await Task.CompletedTask;
    }

    /// <summary>
    /// 32 random bytes encode to 44 base64 characters with one "=" pad; dropping the pad and
    /// swapping "+" and "/" gives a 43-character URL-safe token.
    /// </summary>
    private static string CreateToken() =>
        Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Built from the session rather than the database, so values are as of the last refresh or
    /// change.
    /// </summary>
    private static AuthOperatorDto ToDto(AuthSession s) =>
        new(s.OperatorId, s.BusinessId, s.Code, s.Name, s.Role, s.MustChangePin, s.DisplayName);
}

/// <summary>
/// Server-side state behind a token. Name, DisplayName and MustChangePin are settable so that
/// renames, PIN changes and refreshes can update the stored copy. Identity, role and expiry are
/// fixed at login.
/// </summary>
public sealed class AuthSession
{
    public required string Token { get; init; }
    public required Guid OperatorId { get; init; }
    public required Guid BusinessId { get; init; }
    public required string Code { get; init; }
    public required string Name { get; set; }
    public string? DisplayName { get; set; }
    public required string Role { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public bool MustChangePin { get; set; }
}
