/*
 * An endpoint filter runs the handler first and only acts on GET results that carry a non-null
 * value and report status 200 or no status at all. It serializes the value with the app's
 * configured JSON options, derives an ETag from those bytes and sets it with a no-store
 * Cache-Control header. It then returns either 304 when If-None-Match matches, or the serialized
 * bytes themselves. WithETag attaches Apply to a route; Tag and Matches are its helpers.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace TelvoBex.Endpoints.Http;

/// <summary>
/// Shton ETag te përgjigjet GET 200 me trup JSON dhe kthen 304 kur klienti e ka të njëjtin version.
/// </summary>
public static class ETagResponses
{
    public static RouteHandlerBuilder WithETag(this RouteHandlerBuilder builder)
        => builder.AddEndpointFilter(Apply);

    public static async ValueTask<object?> Apply(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var result = await next(ctx);
        var http = ctx.HttpContext;
        if (!HttpMethods.IsGet(http.Request.Method))
            return result;

        // A value result that does not implement IStatusCodeHttpResult still passes this check.
        // Any non-GET request, valueless result or explicit non-200 status is returned untouched.
        if (result is not IValueHttpResult { Value: { } value }
            || (result is IStatusCodeHttpResult { StatusCode: { } status } && status != 200))
            return result;

        var options = http.RequestServices.GetRequiredService<IOptions<Microsoft.AspNetCore.Http.Json.JsonOptions>>();
        // Serializing by runtime type includes members of derived types. The same bytes are hashed
        // and sent, so the tag always describes the exact body.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), options.Value.SerializerOptions);
        var tag = Tag(bytes);
        http.Response.Headers.ETag = tag;
        http.Response.Headers.CacheControl = "no-store";

        if (Matches(http.Request.Headers.IfNoneMatch, tag))
            return Results.StatusCode(StatusCodes.Status304NotModified);

        return Results.Bytes(bytes, "application/json; charset=utf-8");
    }

    /// <summary>
    /// SHA-256 gives 64 uppercase hex characters; the first 32 (128 bits) are kept and wrapped in
    /// quotes, giving a 34-character tag.
    /// </summary>
    public static string Tag(ReadOnlySpan<byte> body)
        => "\"" + Convert.ToHexString(SHA256.HashData(body)).Substring(0, 32) + "\"";

    private static bool Matches(StringValues ifNoneMatch, string tag)
    {
        foreach (var header in ifNoneMatch)
        {
            if (header is null)
                continue;

            foreach (var candidate in header.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Comparison is exact and case-sensitive. "*" matches anything, and the weak W/
                // form of the same tag also counts as a match.
                if (candidate == "*" || candidate == tag || candidate == "W/" + tag)
                    return true;
            }
        }

        return false;
    }
}
