/*
 * Keeps sessions in a process-local ConcurrentDictionary, so every session is gone when the
 * process restarts. Tokens are matched exactly, with ordinal and case-sensitive comparison.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;

namespace TelvoBex.Application.Auth;

public sealed class InMemoryAuthSessionStore : IAuthSessionStore
{
    private readonly ConcurrentDictionary<string, AuthSession> _sessions = new(StringComparer.Ordinal);

    /// <summary>
    /// Put overwrites any session already stored under the same token.
    /// </summary>
    public void Put(AuthSession session) => _sessions[session.Token] = session;

    public AuthSession? Get(string token) => _sessions.TryGetValue(token, out var s) ? s : null;

    public void Remove(string token) => _sessions.TryRemove(token, out _);

    /// <summary>
    /// ConcurrentDictionary allows enumeration while entries are being removed, so this scan and
    /// RemoveExpired can delete entries as they go without throwing.
    /// </summary>
    public void RemoveByOperator(Guid operatorId)
    {
        foreach (var pair in _sessions)
            if (pair.Value.OperatorId == operatorId) _sessions.TryRemove(pair.Key, out _);
    }

    /// <summary>
    /// A session whose ExpiresAt equals utcNow counts as expired and is removed.
    /// </summary>
    public void RemoveExpired(DateTimeOffset utcNow)
    {
        foreach (var pair in _sessions)
            if (pair.Value.ExpiresAt <= utcNow) _sessions.TryRemove(pair.Key, out _);
    }
}
