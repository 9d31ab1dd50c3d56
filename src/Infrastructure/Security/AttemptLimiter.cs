using System.Collections.Concurrent;

namespace TelvoBex.Infrastructure.Security;

/// <summary>
/// Escalating back-off for repeated failed authentication attempts, keyed per apparatus.
///
/// The owner password gates the invoice ledger and the operator prunes with it, so an unbounded
/// guesser has a clear path to the records. The lock grows with the number of failures rather than
/// tripping at a fixed ceiling: a genuinely forgotten password stays recoverable, while throughput
/// on a guessing run falls towards zero. What rate limiting cannot offer is protection for a weak
/// password once a bearer token has leaked - that is why the limit is paired with actually enforcing
/// a minimum password length.
/// </summary>
public sealed class AttemptLimiter
{
    /// <summary>Failures up to this count are free, so a mistyped password is never penalised.</summary>
    public const int FreeAttempts = 5;

    private static readonly TimeSpan MaxLock = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan ForgetAfter = TimeSpan.FromHours(1);
    private readonly Func<DateTimeOffset> _now;
    private readonly ConcurrentDictionary<string, Entry> _entries = new();

    /// <summary>
    /// The clock can be injected so tests can step through lock tiers without waiting.
    /// </summary>
    public AttemptLimiter(Func<DateTimeOffset>? now = null) => _now = now ?? (() => DateTimeOffset.UtcNow);

    /// <summary>How long the key must wait before it may try again, or <c>null</c> when it may try now.</summary>
    public TimeSpan? LockedFor(string key)
    {
        if (!_entries.TryGetValue(key, out var entry))
            return null;

        // Entries are mutable, so reads take the same per-entry lock that Failure takes.
        lock (entry)
        {
            var left = entry.LockedUntil - _now();
            return left > TimeSpan.Zero ? left : null;
        }
    }

    /// <summary>
    /// Records a failed attempt. The lock length is <c>2^(tier-1)</c> minutes for every fifth failure
    /// past <see cref="FreeAttempts"/>, capped at <see cref="MaxLock"/>: 1 min, 2, 4, 8, 15, then 15.
    /// </summary>
    public void Failure(string key)
    {
        var now = _now();
        // GetOrAdd plus the per-entry lock keep concurrent failures on one key from losing counts.
        var entry = _entries.GetOrAdd(key, _ => new Entry());
        lock (entry)
        {
            // A quiet period starts the count over, so an old typo does not compound with a new one.
            if (entry.Failures > 0 && now - entry.LastFailure > ForgetAfter)
                entry.Failures = 0;

            entry.Failures++;
            entry.LastFailure = now;

            // Failures between the multiples of five record the attempt but leave any earlier lock
            // untouched.
            if (entry.Failures % FreeAttempts != 0)
                return;

            var tier = entry.Failures / FreeAttempts;
            // Tier 1 is 1 min, tier 4 is 8 min, and tier 5 gives 16 min, clamped to 15. The
            // exponent cap of 6 (64 min) only keeps Math.Pow small.
            var length = TimeSpan.FromMinutes(Math.Pow(2, Math.Min(tier - 1, 6)));
            entry.LockedUntil = now + (length > MaxLock ? MaxLock : length);
        }
    }

    /// <summary>
    /// A success forgets the key's history completely, including any lock still running.
    /// </summary>
    public void Success(string key) => _entries.TryRemove(key, out _);

    /// <summary>Drops every entry. Used after a config backup is restored, so a fresh password gets a fresh count.</summary>
    public void Clear() => _entries.Clear();

    /// <summary>Friendly wording for the UI: seconds for short waits, minutes once the wait is long.</summary>
    public static string Message(TimeSpan left)
    {
        var seconds = (int)Math.Ceiling(left.TotalSeconds);
        // 89.2 s gives "90" seconds, which switches to minutes and rounds up: 2 min. A
        // non-positive wait still shows 1 sek.
        return seconds >= 90
            ? $"Shumë përpjekje të gabuara. Provoni pas {(int)Math.Ceiling(left.TotalMinutes)} min."
            : $"Shumë përpjekje të gabuara. Provoni pas {Math.Max(seconds, 1)} sek.";
    }

    private sealed class Entry
    {
        public int Failures;
        public DateTimeOffset LockedUntil;
        public DateTimeOffset LastFailure;
    }
}

/// <summary>Thrown when a caller is still waiting out an <see cref="AttemptLimiter"/> lock.</summary>
public sealed class AttemptsLockedException(TimeSpan retryAfter) : Exception(AttemptLimiter.Message(retryAfter))
{
    public TimeSpan RetryAfter { get; } = retryAfter;
}
