/*
 * Records each state-changing API call as an audit row. UseHttpAudit installs a middleware for
 * POST, PUT, PATCH and DELETE requests under /api/, except the coupon quote probe. Before the
 * endpoint runs, it buffers and captures the request body. After the endpoint returns, it writes
 * an AuditLog entry with the response status, method and path, the operator found from the bearer
 * token, an entity type and id parsed from the path, and the body with credential fields masked.
 * Any failure while writing the entry is swallowed, so the response is unaffected.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using TelvoBex.Application.Auth;
using TelvoBex.Domain.Entities;
using TelvoBex.Endpoints.Auth;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Hosting;

public static class HttpAuditMiddleware
{
    /// <summary>
    /// Character cap for the whole details string; it also sets the size of the body read buffer,
    /// 4000 characters.
    /// </summary>
    private const int MaxBody = 4000;

    private static readonly HashSet<string> Methods = new(StringComparer.OrdinalIgnoreCase)
    {
        "POST",
        "PUT",
        "PATCH",
        "DELETE"
    };

    /// <summary>
    /// Matches a listed credential key that has a quoted string value, ignoring case, so "pin":
    /// "1234" becomes "pin":"***"; values of these keys that are not strings are not matched.
    /// </summary>
    private static readonly Regex Secrets = new(
        "\"(pin|adminPin|password|currentPin|newPin|smtpPassword|recoveryKey|productKey|token|authorization)\"\\s*:\\s*\"[^\"]*\"",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static WebApplication UseHttpAudit(this WebApplication app)
    {
        app.Use(async (ctx, next) =>
        {
            var method = ctx.Request.Method;
            var path = ctx.Request.Path.Value ?? "";
            var shouldLog = ShouldLog(method, path);
            string? body = null;
            if (shouldLog)
            {
                // Buffering lets the body be read here and then rewound; setting Position back to
                // 0 is what lets the endpoint read the full body again.
                ctx.Request.EnableBuffering();
                body = await ReadBodyAsync(ctx.Request);
                ctx.Request.Body.Position = 0;
            }

            // The entry is written after the rest of the pipeline so that the final response
            // status code is known.
            await next();

            if (!shouldLog)
                return;

            // Audit-write failures must never mask the original response.
            try
            {
                await WriteAsync(ctx, method, path, body);
            }
            catch
            {
                // swallowed – logging must not break the response pipeline
            }
        });

        return app;
    }

    internal static bool ShouldLog(string method, string path)
    {
        if (!Methods.Contains(method))
            return false;
        if (!path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
            return false;
        // Read-only coupon probe when a card is tapped; do not audit it.
        if (path.Equals("/api/coupons/quote", StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    private static async Task WriteAsync(HttpContext ctx, string method, string path, string? body)
    {
        // Write from a fresh scope.
        await using var scope = ctx.RequestServices.GetRequiredService<IServiceScopeFactory>().CreateAsyncScope();
        // The audit row is saved through the DbContext of this new scope, not through the
        // request's own.
        var db = scope.ServiceProvider.GetRequiredService<TelradorDbContext>();
        var clock = scope.ServiceProvider.GetRequiredService<ITelradorClock>();

        Guid? operatorId = null;
        var auth = scope.ServiceProvider.GetRequiredService<IAuthService>();
        var token = AuthEndpoints.ReadBearer(ctx.Request);
        // With no token, or when the session lookup returns null, OperatorId stays null.
        if (token is not null)
            operatorId = (await auth.GetSessionAsync(token, ctx.RequestAborted))?.Operator.Id;

        var (entityType, entityId) = ParseEntity(path);
        var details = BuildDetails(ctx.Response.StatusCode, method, path, body);

        db.AuditLogs.Add(new AuditLog
        {
            At = clock.UtcNow,
            OperatorId = operatorId,
            Action = "Http." + method.ToUpperInvariant(),
            EntityType = entityType,
            EntityId = entityId,
            Details = details
        });

        await db.SaveChangesAsync(ctx.RequestAborted);
    }

    private static (string? Type, string? Id) ParseEntity(string path)
    {
        // Example: "/api/orders/{guid}/lines" splits into api, orders, guid, lines; start is 1,
        // the guid at index 2 becomes the id and "orders" the type. With no guid, as in
        // "/api/settings/tax", the id stays null and the type falls back to "settings". A path
        // with fewer than two segments gives two nulls.
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 2)
            return (null, null);

        // api/{resource}/{id}/...
        var start = string.Equals(segments[0], "api", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        string? type = null;
        string? id = null;

        for (var i = start; i < segments.Length; i++)
        {
            if (!Guid.TryParse(segments[i], out _))
                continue;
            id = segments[i];
            if (i > start)
                type = segments[i - 1];
            break;
        }

        type ??= segments.Length > start ? segments[start] : segments[0];

        // These caps keep the type within 100 characters and the id within 64.
        if (type is { Length: > 100 })
            type = type[..100];
        if (id is { Length: > 64 })
            id = id[..64];

        return (type, id);
    }

    private static string BuildDetails(int status, string method, string path, string? body)
    {
        // Example: "201 POST /api/orders" followed by a space and the sanitized body; the whole
        // string is then cut to 4000 characters.
        var head = $"{status} {method.ToUpperInvariant()} {path}";
        var tail = Sanitize(body);
        if (!string.IsNullOrWhiteSpace(tail))
            head = $"{head} {tail}";

        return head.Length <= MaxBody ? head : head[..MaxBody];
    }

    /// <summary>
    /// Redacts credential fields and re-serialises the payload when it is valid JSON.
    /// Unparseable bodies are returned masked and truncated.
    /// </summary>
    internal static string? Sanitize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        var trimmed = raw.Trim();
        if (trimmed.Length == 0)
            return null;

        // Masking runs before parsing, so it also applies to bodies that are not valid JSON;
        // parsed bodies are re-serialised compactly, and the rest are cut to 800 characters.
        var masked = Secrets.Replace(trimmed, "\"$1\":\"***\"");
        try
        {
            using var doc = JsonDocument.Parse(masked);
            return JsonSerializer.Serialize(doc.RootElement);
        }
        catch (JsonException)
        {
            return masked.Length <= 800 ? masked : masked[..800];
        }
    }

    /// <summary>
    /// A Content-Length of zero gives null, while a body of unknown length is still read. A
    /// non-empty content type without "json" or "text" records only the type, in brackets.
    /// Otherwise a single read of up to 4000 characters is taken, so longer bodies are cut;
    /// leaveOpen keeps the request stream open for the endpoint.
    /// </summary>
    private static async Task<string?> ReadBodyAsync(HttpRequest request)
    {
        // Only small JSON bodies are recorded – multipart uploads can be large and contain binary.
        if (request.ContentLength is 0)
            return null;

        var type = request.ContentType ?? "";
        if (type.Length > 0 && !type.Contains("json", StringComparison.OrdinalIgnoreCase)
            && !type.Contains("text", StringComparison.OrdinalIgnoreCase))
        {
            return $"[{type}]";
        }

        using var reader = new StreamReader(request.Body, Encoding.UTF8, false, bufferSize: 1024, leaveOpen: true);
        var buffer = new char[Math.Min(MaxBody, 8000)];
        var read = await reader.ReadAsync(buffer.AsMemory(0, buffer.Length));
        return read <= 0 ? null : new string(buffer, 0, read);
    }
}
