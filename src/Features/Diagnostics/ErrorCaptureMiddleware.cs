using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace TelvoBex.Features.Diagnostics;

/// <summary>One captured log line, buffered against a request until the request finishes.</summary>
internal sealed record PendingReport(string Level, string Category, string Message, string? Detail);

/// <summary>
/// Wraps every request and reports its error outcome: logs buffered during the request, an unhandled
/// exception, or a 5xx response. (404/401/403 are normal control flow, not errors.) Register it first so
/// it is the outermost middleware and sees exceptions thrown downstream.
/// </summary>
public static class ErrorCaptureMiddleware
{
    public static WebApplication UseErrorCapture(this WebApplication app)
    {
        app.Use(async (ctx, next) =>
        {
            Exception? failure = null;
            try
            {
                // Everything downstream runs inside this call, which is why this has to be the
                // outermost middleware.
                await next();
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && ctx.RequestAborted.IsCancellationRequested))
            {
                failure = ex;
                throw; // existing error handling (status code) proceeds as before
            }
            finally
            {
                // Runs on success, on a handled 5xx and on a rethrown exception alike, so every
                // outcome gets one chance to report.
                await ReportAsync(ctx, failure);
            }
        });
        return app;
    }

    private static async Task ReportAsync(HttpContext ctx, Exception? failure)
    {
        try
        {
            var pending = ctx.Items[ErrorCaptureLoggerProvider.PendingKey] as List<PendingReport>;
            // A thrown exception counts as 500 whatever status the response holds at this point.
            var status = failure is not null ? StatusCodes.Status500InternalServerError : ctx.Response.StatusCode;
            // A clean request with no buffered logs and a status below 500 returns before any
            // service lookup or token read.
            if (pending is null && failure is null && status < 500) return;

            var queue = ctx.RequestServices.GetRequiredService<ErrorReportQueue>();
            var action = ActionOf(ctx);
            var who = await OperatorCodeAsync(ctx); // who hit the endpoint — null for anonymous paths

            foreach (var p in pending ?? [])
                queue.Add("agent", p.Level, p.Category, action, p.Message, p.Detail, who);

            if (failure is not null)
                queue.Add("agent", "Error", failure.GetType().FullName ?? "Exception", action,
                    failure.Message, failure.ToString(), who);
            else if (status >= 500 && pending is null)
                queue.Add("agent", "Error", "http", action, $"HTTP {status}", null, who);
        }
        catch
        {
            // capture is diagnostics — never derail the response path
        }
    }

    internal static string ActionOf(HttpContext ctx)
    {
        // Uses the route template, so "/items/42" and "/items/43" both report as "GET /items/{id}"
        // and collapse as duplicates; without a route endpoint the raw path is used.
        var route = (ctx.GetEndpoint() as Microsoft.AspNetCore.Routing.RouteEndpoint)?.RoutePattern.RawText;
        return ctx.Request.Method + " " + (route is null ? ctx.Request.Path.Value : "/" + route.TrimStart('/'));
    }

    /// <summary>The logged-in Operator for the request — best-effort, never throws. Anonymous → null.</summary>
    private static async Task<string?> OperatorCodeAsync(HttpContext ctx)
    {
        var token = Endpoints.Auth.AuthEndpoints.ReadBearer(ctx.Request);
        if (token is null) return null;
        try
        {
            // A separate scope keeps the lookup independent of the request's own scoped services;
            // CancellationToken.None lets it finish even if the request was aborted.
            await using var scope = ctx.RequestServices.GetRequiredService<IServiceScopeFactory>().CreateAsyncScope();
            var auth = scope.ServiceProvider.GetRequiredService<TelvoBex.Application.Auth.IAuthService>();
            var session = await auth.GetSessionAsync(token, CancellationToken.None);
            return session?.Operator.Code;
        }
        catch { return null; }
    }
}
