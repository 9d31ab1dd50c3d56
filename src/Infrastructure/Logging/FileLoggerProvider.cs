using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace TelvoBex.Infrastructure.Logging;

/// <summary>
/// Writes the agent's log to disk, for diagnostics and support bundles.
/// </summary>
/// <remarks>
/// One file per UTC day. Writes are buffered and flushed in batches, and every line passes
/// through <see cref="LogRedactor"/> first. Information may grow a day to 10 MiB;
/// Warning-and-above is uncapped. Seven days are kept.
/// </remarks>
public sealed class FileLoggerProvider : ILoggerProvider, IDisposable, IAgentLogSource
{
    /// <summary>Longest the newest line may lag behind the disk.</summary>
    public static readonly TimeSpan FlushEvery = TimeSpan.FromSeconds(2);

    public const int KeepDays = 7;
    public const long InformationCapBytes = 10L * 1024 * 1024;
    /// <summary>
    /// Once this many lines wait for a flush, new lines are dropped rather than letting memory grow
    /// while the disk is unwritable.
    /// </summary>
    public const int MaxQueued = 20_000;

    private readonly string _directory;
    private readonly TimeProvider _clock;
    private readonly long _infoCap;
    private readonly Timer? _timer;
    private readonly ConcurrentQueue<Entry> _queue = new();
    private readonly object _writeGate = new();
    /// <summary>
    /// Byte count per day file, kept so the information cap needs no file stat on every flush; read
    /// from disk the first time a path is seen.
    /// </summary>
    private readonly Dictionary<string, long> _sizes = new();
    private int _queued;
    private bool _warned;
    private DateOnly _lastSweep;
    private bool _disposed;

    public FileLoggerProvider(string logDirectory, TimeProvider? clock = null,
        long infoCapBytes = InformationCapBytes, bool autoFlush = true)
    {
        _directory = logDirectory;
        _clock = clock ?? TimeProvider.System;
        _infoCap = infoCapBytes;
        // Sweeping at startup removes old days even if nothing is logged today.
        Sweep();
        if (autoFlush)
            _timer = new Timer(_ => Flush(), null, FlushEvery, FlushEvery);
    }

    public string Directory => _directory;

    public static string FileName(DateTimeOffset utc)
        => $"agent-{utc.UtcDateTime:yyyy-MM-dd}.log";

    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName, this);

    private void Enqueue(string category, LogLevel level, string message, Exception? exception)
    {
        // Dropped lines leave no trace; the count is read without the write lock, so the cap can
        // be overshot slightly under concurrency.
        if (_disposed || Volatile.Read(ref _queued) >= MaxQueued) return;

        var at = _clock.GetUtcNow();
        var line = new StringBuilder(128)
            .Append(at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture))
            .Append(' ').Append(Tag(level)).Append(' ').Append(category).Append(' ')
            .Append(Indent(LogRedactor.Redact(message)!));
        if (exception is not null)
            line.Append('\n').Append("    ").Append(Indent(LogRedactor.Redact(exception.ToString())!));

        _queue.Enqueue(new Entry(at, level, line.ToString()));
        Interlocked.Increment(ref _queued);
    }

    // Continuation lines of a multi-line entry are indented, so every entry still starts at
    // the beginning of a line with its timestamp.
    private static string Indent(string s) => s.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\n    ");

    private static string Tag(LogLevel l) => l switch
    {
        LogLevel.Trace => "trce",
        LogLevel.Debug => "dbug",
        LogLevel.Information => "info",
        LogLevel.Warning => "warn",
        LogLevel.Error => "error",
        _ => "crit",
    };

    /// <summary>Persist pending entries. Safe to call from any thread; never throws.</summary>
    public void Flush()
    {
        lock (_writeGate)
        {
            try
            {
                var batch = new List<Entry>();
                while (_queue.TryDequeue(out var entry))
                {
                    // The counter drops as each entry is taken, so Enqueue accepts new lines
                    // during a long flush.
                    Interlocked.Decrement(ref _queued);
                    batch.Add(entry);
                }
                if (batch.Count == 0) return;

                System.IO.Directory.CreateDirectory(_directory);
                // Retention is checked once per UTC day, on the first flush after midnight.
                var day = DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);
                if (day != _lastSweep) Sweep();

                // Grouping by each entry's own timestamp keeps a batch spanning midnight in the
                // right day's file.
                foreach (var group in batch.GroupBy(e => FileName(e.At)))
                {
                    var path = Path.Combine(_directory, group.Key);
                    var size = _sizes.TryGetValue(path, out var s) ? s
                        : File.Exists(path) ? new FileInfo(path).Length : 0L;

                    var sb = new StringBuilder();
                    foreach (var entry in group)
                        if (entry.Level >= LogLevel.Warning || size < _infoCap)
                        {
                            sb.Append(entry.Line).Append('\n');
                            // Byte count is UTF-8 plus one for the newline, matching what is
                            // written below.
                            size += Encoding.UTF8.GetByteCount(entry.Line) + 1;
                        }
                    if (sb.Length == 0) continue;

                    // FileShare.ReadWrite lets the log reader and support tools open today's file
                    // while it is appended.
                    using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(sb.ToString());
                    stream.Write(bytes, 0, bytes.Length);
                    _sizes[path] = size;
                }
                // A successful flush resets the warning, so a later failure is reported once
                // again.
                _warned = false;
            }
            catch (Exception ex)
            {
                // Logging must never take the agent down, and a diagnostics folder the agent
                // user cannot write is an install fault the operator needs to hear about once —
                // not once per log call. Say it once, to the process's stderr only.
                if (!_warned)
                {
                    _warned = true;
                    try { Console.Error.WriteLine($"warn: agent log files cannot be written to '{_directory}': {ex.Message}"); } catch { }
                }
            }
        }
    }

    /// <summary>Remove every log that is older than the kept days.</summary>
    public void Sweep()
    {
        try
        {
            var today = DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);
            _lastSweep = today;
            if (!System.IO.Directory.Exists(_directory)) return;
            foreach (var file in System.IO.Directory.EnumerateFiles(_directory, "agent-*.log"))
            {
                // Files matching the pattern whose date part does not parse are left untouched.
                if (!DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(file)["agent-".Length..],
                        "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                    continue;
                // With seven kept days, today and the six days before it stay; e.g. on the 10th,
                // files dated the 3rd and earlier are deleted.
                if (day < today.AddDays(-(KeepDays - 1)))
                {
                    try { File.Delete(file); _sizes.Remove(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }
        catch (Exception) { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _timer?.Dispose();
        // The timer is stopped first so it cannot race this final flush.
        Flush(); // the last batch is the one that explains a crash
        _disposed = true;
    }

    public Task<string> ReadWindowAsync(DateTimeOffset from, DateTimeOffset to, int maxChars,
        CancellationToken ct = default)
    {
        Flush(); // an event in the last two seconds must be findable
        // Reading runs off the caller's thread, since the window can span several day files.
        return Task.Run(() => AgentLogReader.Read(_directory, from, to, maxChars, ct), ct);
    }

    private readonly record struct Entry(DateTimeOffset At, LogLevel Level, string Line);

    private sealed class FileLogger : ILogger
    {
        private readonly string _category;
        private readonly FileLoggerProvider _owner;

        public FileLogger(string category, FileLoggerProvider owner)
        { _category = category; _owner = owner; }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Trace and Debug never reach disk, whatever the configured filter says.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
            => logLevel != LogLevel.None && logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            // A throwing formatter or enqueue is swallowed so logging never breaks the caller.
            try { _owner.Enqueue(_category, logLevel, formatter(state, exception), exception); }
            catch { }
        }
    }
}
