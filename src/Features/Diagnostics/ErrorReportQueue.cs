using System.Text.RegularExpressions;
using TelvoBex.Hosting;

namespace TelvoBex.Features.Diagnostics;

/// <summary>
/// The local, retained log of errors (client log stream, §14). Captured here first so it survives
/// connectivity loss; a background job trickles it to the cloud. Bounded, in-memory — errors are
/// diagnostic, not a system of record.
/// </summary>
public sealed class ErrorReportQueue
{
    /// <summary>
    /// Once full, each new distinct report evicts the oldest one, so the list never holds more than
    /// 300.
    /// </summary>
    public const int Capacity = 300;

    // A burst of the same fault collapses to (recent) copies of one row with a count.
    static readonly TimeSpan Burst = TimeSpan.FromMinutes(1);

    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private readonly List<ErrorReport> _items = [];

    public ErrorReportQueue(TimeProvider time)
    {
        _time = time;
    }

    public int Count
    {
        get { lock (_gate) return _items.Count; }
    }

    public void Add(string source, string level, string category, string? action, string message, string? detail, string? operatorCode)
    {
        // Taken before the lock: the timestamp on the report and the one used for the burst check
        // are the same value.
        var now = _time.GetUtcNow();
        var report = new ErrorReport(
            Guid.NewGuid(),
            now,
            Source: Clip(source, 10),
            Level: Clip(level, 16),
            // The scrubber covers every path — an unobserved exception or a pending log line reaches
            // here without the endpoint ever seeing it.
            Category: Clip(ErrorScrubber.Clean(category), 200),
            Action: action is null ? null : Clip(ErrorScrubber.Clean(action), 200),
            Message: Clip(ErrorScrubber.Clean(message), 2000),
            Detail: detail is null ? null : Clip(ErrorScrubber.Clean(detail), 16000),
            OperatorCode: operatorCode is null ? null : Clip(operatorCode, 32),
            AppVersion: AppInfo.Version);

        lock (_gate)
        {
            // Collapse a burst of the same fault (the same background tick failing every second for
            // hours) into the most recent copy, with a count — 300 identical rows tell nobody anything.
            // Err: a different source/category/message, or one outside the burst window, is a new report.
            var dupe = _items.FindLastIndex(x => x.Source == report.Source
                && x.Category == report.Category
                && x.Message == report.Message
                && now - (x.LastOccurredAt ?? x.OccurredAt) < Burst);

            if (dupe >= 0)
            {
                // Records are immutable; the row is replaced in place, keeping its Id and
                // position, so a Peek taken earlier still removes it by Id.
                _items[dupe] = _items[dupe] with { Count = _items[dupe].Count + 1, LastOccurredAt = now };
                return;
            }

            _items.Add(report);
            // Adds one at a time, so a single RemoveAt(0) is always enough to get back to
            // Capacity.
            if (_items.Count > Capacity) _items.RemoveAt(0);
        }
    }

    /// <summary>Up to <paramref name="max"/> reports, oldest first, for upload. Does not remove them.</summary>
    public IReadOnlyList<ErrorReport> Peek(int max)
    {
        // Copied under the lock, so the caller gets a snapshot that later Adds do not change.
        lock (_gate) return _items.Take(max).ToList();
    }

    /// <summary>Forget the reports that were uploaded — by id, so later additions survive.</summary>
    public void Remove(IEnumerable<ErrorReport> sent)
    {
        // Ids are read before taking the lock. A row that was collapsed into after being peeked
        // keeps its Id, so it is removed, count included.
        var ids = sent.Select(x => x.Id).ToHashSet();
        lock (_gate) _items.RemoveAll(x => ids.Contains(x.Id));
    }

    private static string Clip(string text, int length)
    {
        var trimmed = text.Trim();
        return trimmed.Length <= length ? trimmed : trimmed[..length];
    }
}

/// <summary>
/// Keeps obvious secrets out of whatever is shipped to the cloud: tokens, keys, PINs and certificate
/// bodies recur in stack traces and in request/response logging. A log that carries a password is worse
/// than useless — it ends up where attackers land first.
/// </summary>
public static partial class ErrorScrubber
{
    public static string Clean(string? text)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(text)) return text!;

        // JSON values are masked first, which keeps the property name so the report still shows
        // which field was hidden.
        text = JsonSecret().Replace(text, m => $"\"{m.Groups[1].Value}\":\"***\"");
        text = Pem().Replace(text, "[certificate/key removed]");
        text = Bearer().Replace(text, "Bearer ***");
        text = DeviceKey().Replace(text, "telrador_dk_***");
        text = ProductKey().Replace(text, "*****-*****-*****-*****");
        text = RecoveryKey().Replace(text, "RK-***");

        // PINs/passwords caught in query strings or plain log lines.
        text = Pin().Replace(text, m => m.Groups[1].Value + "***");
        return text;
    }

    [GeneratedRegex(@"""(pin|password|currentPin|newPin|adminPin|operatorPin|supportPin|atkPin|smtpPassword|recoveryKey|productKey|token|deviceApiKey|authorization|apiKey|secret)""\s*:\s*""[^""]*""", RegexOptions.IgnoreCase)]
    private static partial Regex JsonSecret();

    [GeneratedRegex(@"-----BEGIN [A-Z ]+-----[\s\S]*?-----END [A-Z ]+-----")]
    private static partial Regex Pem();

    [GeneratedRegex(@"Bearer\s+[A-Za-z0-9\-._~+/]+=*", RegexOptions.IgnoreCase)]
    private static partial Regex Bearer();

    [GeneratedRegex(@"telrador_dk_[A-Za-z0-9\-_]+")]
    private static partial Regex DeviceKey();

    [GeneratedRegex(@"\b[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}\b", RegexOptions.IgnoreCase)]
    private static partial Regex ProductKey();

    [GeneratedRegex(@"\bRK-[0-9A-F]{4}(-[0-9A-F]{4})+\b", RegexOptions.IgnoreCase)]
    private static partial Regex RecoveryKey();

    [GeneratedRegex(@"\b((?:PIN|password|fjalëkalim\w*)\s*[:=]?\s*)\S+", RegexOptions.IgnoreCase)]
    private static partial Regex Pin();
}
