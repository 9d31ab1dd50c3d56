/*
 * Maps the /api/auth route group for operator login, logout, session lookup, PIN and name changes,
 * and the permission list. The login and me routes first ask the license service and stop with a
 * 403 JSON body when it disallows; the other routes skip that check. Every handler except login
 * and permissions pulls the token with ReadBearer and answers 401 when the token is absent or the
 * auth service returns null. Successful login, me, change-pin and change-name responses are copied
 * with DeniedPermissions filled from PermissionService, so each of those requests also makes a
 * permission lookup.
 */
using TelvoBex.Application.Auth;
using TelvoBex.Application.Licensing;
using TelvoBex.Application.Permissions;
using TelvoBex.Endpoints.Security;

namespace TelvoBex.Endpoints.Auth;

/// <summary>
/// Operator login / logout / me / change-pin / change-name / permissions.
///
/// Login, logout, me, change-pin and change-name read the operator bearer
/// themselves; only the permissions route is wrapped with
/// <c>EndpointAccess.RequireOperator</c>.
/// </summary>
public static class AuthEndpoints
{
    public static RouteGroupBuilder MapAuthEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/auth").WithTags("Auth");

        group.MapPost("/login", async (
            LoginRequest body,
            IAuthService auth,
            ILicenseService license,
            PermissionService permissions,
            CancellationToken ct) =>
        {
            // The license gate runs before LoginAsync, so a blocked install rejects logins without
            // the credentials ever being checked.
            var blocked = Blocked(license);
            if (blocked is not null) return blocked;

            var result = await auth.LoginAsync(body, ct);
            // A null result, for whatever reason the auth service produced it, becomes a bare 401
            // with no body.
            if (result is null) return Results.Unauthorized();

            // Attach the login-time deny list so the client can adapt its
            // shell the moment the login response lands.
            var withDenied = result with
            {
                DeniedPermissions = await Denied(permissions, result.Operator, ct)
            };
            return Results.Ok(withDenied);
        })
        .WithName("AuthLogin");

        group.MapPost("/logout", async (HttpRequest request, IAuthService auth, CancellationToken ct) =>
        {
            // The handler ignores any outcome of LogoutAsync, so only a missing or malformed
            // header yields 401; any other bearer gets 204.
            var bearer = ReadBearer(request);
            if (bearer is null) return Results.Unauthorized();
            await auth.LogoutAsync(bearer, ct);
            return Results.NoContent();
        })
        .WithName("AuthLogout");

        group.MapGet("/me", async (
            HttpRequest request,
            IAuthService auth,
            ILicenseService license,
            PermissionService permissions,
            CancellationToken ct) =>
        {
            // The license check comes before the bearer check, so a blocked license answers 403
            // even when the request carries no token.
            var blocked = Blocked(license);
            if (blocked is not null) return blocked;
            var bearer = ReadBearer(request);
            if (bearer is null) return Results.Unauthorized();
            var info = await auth.GetSessionAsync(bearer, ct);
            if (info is null) return Results.Unauthorized();

            var withDenied = info with
            {
                DeniedPermissions = await Denied(permissions, info.Operator, ct)
            };
            return Results.Ok(withDenied);
        })
        .WithName("AuthMe");

        group.MapPost("/change-pin", async (
            ChangePinRequest body,
            HttpRequest request,
            IAuthService auth,
            PermissionService permissions,
            CancellationToken ct) =>
        {
            var bearer = ReadBearer(request);
            if (bearer is null) return Results.Unauthorized();
            // This route has no license gate. Both exception types below map to 400, with the
            // exception message in the error field.
            try
            {
                var info = await auth.ChangePinAsync(bearer, body, ct);
                if (info is null) return Results.Unauthorized();
                var withDenied = info with
                {
                    DeniedPermissions = await Denied(permissions, info.Operator, ct)
                };
                return Results.Ok(withDenied);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        })
        .WithName("AuthChangePin");

        // Change your own display name / NIK. Any operator self-service.
        group.MapPost("/change-name", async (
            ChangeNameRequest body,
            HttpRequest request,
            IAuthService auth,
            PermissionService permissions,
            CancellationToken ct) =>
        {
            var bearer = ReadBearer(request);
            if (bearer is null) return Results.Unauthorized();
            try
            {
                var info = await auth.ChangeNameAsync(bearer, body, ct);
                if (info is null) return Results.Unauthorized();
                var withDenied = info with
                {
                    DeniedPermissions = await Denied(permissions, info.Operator, ct)
                };
                return Results.Ok(withDenied);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status403Forbidden);
            }
        })
        .WithName("AuthChangeName");

        // Effective permission list for the signed-in operator.
        EndpointAccess.RequireOperator(group.MapGet("/permissions", async (
            HttpContext http,
            PermissionService permissions,
            CancellationToken ct) =>
        {
            // This returns the whole effective list object, whereas the other routes attach only
            // its Denied part.
            var session = EndpointAccess.CurrentSession(http);
            var raw = await permissions.EffectiveListAsync(session.Operator.Id, session.Operator.Role, ct);
            return Results.Ok(raw);
        })
        .WithName("AuthPermissions"));

        return group;
    }

    /// <summary>
    /// The views an operator may not open, taken from the effective
    /// permission list.
    /// </summary>
    private static async Task<IReadOnlyList<string>> Denied(
        PermissionService permissions, AuthOperatorDto op, CancellationToken ct)
    {
        // The service is queried fresh on every call, and only the Denied list is returned.
        var effective = await permissions.EffectiveListAsync(op.Id, op.Role, ct);
        return effective.Denied;
    }

    private static IResult? Blocked(ILicenseService license)
    {
        // Evaluate runs on every gated request. When Allowed is false, the response is a 403
        // carrying the license_blocked code, the state enum name and the message. A null return
        // tells the caller to continue.
        var status = license.Evaluate();
        if (!status.Allowed)
        {
            return Results.Json(new { error = "license_blocked", state = status.State.ToString(), message = status.Message }, statusCode: 403);
        }
        return null;
    }

    /// <summary>
    /// Extracts the operator token from <c>Authorization: Bearer &lt;token&gt;</c>
    /// only. A missing/malformed header returns null.
    /// </summary>
    internal static string? ReadBearer(HttpRequest request)
    {
        // The StringValues ToString joins repeated Authorization headers with commas, so they
        // arrive as one string and are checked as such.
        var header = request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(header))
        {
            return null;
        }

        // The prefix comparison includes the trailing space and ignores case. "bearer abc" passes,
        // while a bare "Bearer" or "Basic abc" returns null.
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // For example, "Bearer   tok  " gives "tok", and "Bearer    " trims to empty, so the
        // method returns null.
        var value = header["Bearer ".Length..].Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
