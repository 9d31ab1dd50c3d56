/*
 * Serves, replaces and removes the single business logo at one URL through a singleton
 * BusinessIconStore. Reading has no access gate and answers 404 when nothing is stored, while both
 * writes are gated by RequireAdminWhenReady. An upload is decoded from base64, passed through
 * BusinessIconImage.Make and then saved, and both writes reply with the store's public URL, or
 * null after deletion.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelvoBex.Endpoints.Security;

namespace TelvoBex.Features.Branding;

/// <summary>Hostable branding slice: the optional single business logo, stored server-side and
/// served as a PNG.</summary>
public static class BusinessIconFeatures
{
    public static IServiceCollection AddBusinessIconFeatures(this IServiceCollection services)
    {
        services.AddSingleton<BusinessIconStore>();
        return services;
    }

    public static IEndpointRouteBuilder MapBusinessIconFeatures(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/setup/business/icon", (BusinessIconStore icons) =>
        {
            var bytes = icons.Read();
            // The stored bytes are always sent with an image/png content type.
            return bytes is null ? Results.NotFound() : Results.File(bytes, "image/png");
        })
            .WithTags("Setup")
            .WithName("GetBusinessIcon");
        app.MapPut("/api/setup/business/icon",
            (UpsertBusinessIconRequest body, BusinessIconStore icons, ILoggerFactory logs) =>
            {
                try
                {
                    // Decoding and Make both run before Save, so an ArgumentException from either
                    // one skips the save and returns 400.
                    icons.Save(BusinessIconImage.Make(BusinessIconImage.FromBase64(body.ImageBase64)));
                    logs.CreateLogger("TelvoBex.Branding").LogInformation("Business icon set.");
                    return Results.Ok(new BusinessIconDto(icons.PublicUrl));
                }
                catch (ArgumentException e) { return Results.BadRequest(new { message = e.Message }); }
            })
            .RequireAdminWhenReady()
            .WithTags("Setup")
            .WithName("UpsertBusinessIcon");
        app.MapDelete("/api/setup/business/icon", (BusinessIconStore icons) =>
        {
            icons.Delete();
            // Replies with a null URL, so callers can tell that no logo remains.
            return Results.Ok(new BusinessIconDto(null));
        })
            .RequireAdminWhenReady()
            .WithTags("Setup")
            .WithName("DeleteBusinessIcon");
        return app;
    }
}
