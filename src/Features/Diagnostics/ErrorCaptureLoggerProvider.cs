using TelvoBex.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TelvoBex.Features.Diagnostics;

/// <summary>
/// Captures agent-side error *logs* for operator review — not just unhandled exceptions. Per-request logs
/// (everything logged from an endpoint / middleware scope) are buffered on the request and reported even
/// when the request fails gracefully (a 500, or a caught+logged exception like an EF failure), via the
/// request middleware. Background-service logs (no request) are reported immediately.
/// </summary>
public sealed class ErrorCaptureLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// Items key under which a request's captured log lines are collected; the middleware reads the
    /// same key once the request finishes.
    /// </summary>
    internal const string PendingKey = "telrador.errorReports";

    private readonly ErrorReportQueue _queue;
    private readonly IHttpContextAccessor _http;

    public ErrorCaptureLoggerProvider(ErrorReportQueue queue, IHttpContextAccessor http)
    {
        _queue = queue;
        _http = http;
    }

    public ILogger CreateLogger(string categoryName) => new CaptureLogger(categoryName, _queue, _http);

    public void Dispose() { }

    /// <summary>
    /// Categories with these prefixes are never captured. Excluding the sender's own category stops
    /// a failed upload from queueing a report that would then fail to upload too.
    /// </summary>
    internal static bool Ignored(string category)
        => category.StartsWith("Microsoft.AspNetCore", StringComparison.Ordinal)
           || category.StartsWith("System.Net.Http", StringComparison.Ordinal)
           || category.StartsWith(typeof(ErrorReportSender).FullName!, StringComparison.Ordinal); // don't report the reporting

    private sealed class CaptureLogger(string category, ErrorReportQueue queue, IHttpContextAccessor http) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Only Error and Critical pass, so warnings and lower cost nothing beyond this check.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error && !Ignored(category);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            try
            {
                var message = formatter(state, exception);
                // An empty formatted message falls back to the exception text, then the category,
                // so a report always carries a headline.
                if (string.IsNullOrWhiteSpace(message)) message = exception?.Message ?? category;
                var level = logLevel.ToString();
                var detail = exception?.ToString();

                // A non-null context means the line was logged inside a request, so it waits for
                // the middleware, which can attach the route and operator.
                var ctx = http.HttpContext;
                if (ctx is not null)
                {
                    // Bucket against the in-flight request: reported by the middleware even on a 500.
                    var list = ctx.Items[PendingKey] as List<PendingReport> ?? [];
                    list.Add(new PendingReport(level, category, message, detail));
                    ctx.Items[PendingKey] = list;
                }
                else
                {
                    // With no request there is nothing to wait for, so the line is queued at once
                    // with the fixed action "background" and no operator.
                    queue.Add("agent", level, category, "background", message, detail, null); // background: immediate
                }
            }
            catch
            {
                // never let capturing break logging
            }
        }
    }
}
