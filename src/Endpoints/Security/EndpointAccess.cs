using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using TelvoBex.Application.Auth;
using TelvoBex.Application.Onboarding;
using TelvoBex.Application.Setup;
using TelvoBex.Application.Permissions;
using TelvoBex.Domain.Enums;

namespace TelvoBex.Endpoints.Security;

/// <summary>
/// Declarative endpoint access control.
///
/// Compose these on a route registration; they add an endpoint filter that
/// enforces a <see cref="AccessRule"/> declared as endpoint metadata. Being
/// metadata, the rule is visible to anything that introspects the endpoint
/// without running the filter. Rules are never scattered as inline
/// <c>if</c> checks inside endpoint bodies.
/// </summary>
public static class EndpointAccess
{
    /// <summary>
    /// Key under which the resolved session is cached in HttpContext.Items for the rest of the
    /// request, so stacked filters and endpoint code share one lookup instead of calling the auth
    /// service again.
    /// </summary>
    internal const string SessionItem = "telrador.session";

    /// <summary>
    /// Require the Admin role once the till is fiscalized; open before.
    /// </summary>
    public static RouteHandlerBuilder RequireAdminWhenReady(this RouteHandlerBuilder builder) =>
        builder
            .WithMetadata(new AccessRule("RequireAdminWhenReady"))
            .AddEndpointFilter(async (ctx, next) =>
            {
                var setup = ctx.HttpContext.RequestServices.GetRequiredService<ISetupService>();
                // Readiness is queried on every request, not cached. Before the till is ready the
                // handler runs without resolving a session, so it must not rely on CurrentSession
                // or CurrentOperatorId.
                if (!(await setup.GetSummaryAsync(ctx.HttpContext.RequestAborted)).IsReady)
                    return await next(ctx);
                return await RequireAdmin(ctx, next);
            });

    // ------------------------- additional policies -------------------------

    /// <summary>
    /// Open the endpoint when onboarding does NOT exist yet; once a till is
    /// onboarded, require the Administrator role. Gates first-run management
    /// endpoints — unauthenticated before onboarding, DalroNix-exclusive
    /// afterwards.
    /// </summary>
    public static RouteHandlerBuilder RequireAdminUnlessNotOnboarded(this RouteHandlerBuilder builder) =>
        builder
            .WithMetadata(new AccessRule("RequireAdminUnlessNotOnboarded"))
            .AddEndpointFilter(async (ctx, next) =>
            {
                var onboarding = ctx.HttpContext.RequestServices.GetRequiredService<IOnboardingService>();
                // Once onboarding exists the gate closes for good and needs the Administrator
                // role. Before that, no session is resolved at all.
                if (!onboarding.GetStatus().IsOnboarded) return await next(ctx);
                return await RequireAdministrator(ctx, next);
            });

    /// <summary>
    /// Marks an endpoint as reachable while the till is revoked (read-only
    /// historical access). It carries no filter, only the metadata.
    /// </summary>
    public static RouteHandlerBuilder OpenWhenRevoked(this RouteHandlerBuilder builder) =>
        builder.WithMetadata(new AccessRule("OpenWhenRevoked"));

    /// <summary>
    /// Require the Admin role. 401 without a valid session, 403 for any
    /// other role.
    /// </summary>
    public static RouteHandlerBuilder RequireAdmin(this RouteHandlerBuilder builder) =>
        builder
            .WithMetadata(new AccessRule("RequireAdmin"))
            .AddEndpointFilter(RequireAdmin);

    /// <summary>
    /// Require the Administrator role. 401 without a valid session, 403 for
    /// any other role.
    /// </summary>
    public static RouteHandlerBuilder RequireAdministrator(this RouteHandlerBuilder builder) =>
        builder
            .WithMetadata(new AccessRule("RequireAdministrator"))
            .AddEndpointFilter(RequireAdministrator);

    /// <summary>
    /// Administrator role required once the till is fiscalized; open before.
    /// </summary>
    public static RouteHandlerBuilder RequireAdministratorWhenReady(this RouteHandlerBuilder builder) =>
        builder
            .WithMetadata(new AccessRule("RequireAdministratorWhenReady"))
            .AddEndpointFilter(async (ctx, next) =>
            {
                var setup = ctx.HttpContext.RequestServices.GetRequiredService<ISetupService>();
                // Same readiness rule as RequireAdminWhenReady, but the closed state demands
                // Administrator rather than Admin.
                if (!(await setup.GetSummaryAsync(ctx.HttpContext.RequestAborted)).IsReady)
                    return await next(ctx);
                return await RequireAdministrator(ctx, next);
            });

    /// <summary>
    /// Require any authenticated operator. 401 without a valid session;
    /// everyone else passes.
    /// </summary>
    public static RouteHandlerBuilder RequireOperator(this RouteHandlerBuilder builder) =>
        builder
            .WithMetadata(new AccessRule("RequireOperator"))
            .AddEndpointFilter(RequireOperator);

    /// <summary>Authenticated operator once the till is fiscalized; open before.</summary>
    public static RouteHandlerBuilder RequireOperatorWhenReady(this RouteHandlerBuilder builder) =>
        builder
            .WithMetadata(new AccessRule("RequireOperatorWhenReady"))
            .AddEndpointFilter(async (ctx, next) =>
            {
                // Same semantics as the other WhenReady gates, with the branches in reverse order.
                // Readiness gates authentication only; role is not checked.
                if (await IsReadyAsync(ctx.HttpContext))
                    return await RequireOperator(ctx, next);
                return await next(ctx);
            });

    /// <summary>
    /// Require that the caller's role is granted the given screen in the
    /// role-access settings. 401 without a session; ATK callers and roles
    /// without the screen get 403. Admins bypass.
    /// </summary>
    public static RouteHandlerBuilder RequireScreen(this RouteHandlerBuilder builder, string screen) =>
        builder
            .WithMetadata(new AccessRule("RequireScreen", screen))
            .AddEndpointFilter((ctx, next) => RequireScreen(ctx, next, screen));

    /// <summary>Screen gate for a whole route group.</summary>
    public static RouteGroupBuilder RequireScreen(this RouteGroupBuilder group, string screen) =>
        group
            .WithMetadata(new AccessRule("RequireScreen", screen))
            .AddEndpointFilter((ctx, next) => RequireScreen(ctx, next, screen));

    /// <summary>
    /// Screen gate that applies only once the till is fiscalized; while not
    /// ready the endpoint stays open.
    /// </summary>
    public static RouteHandlerBuilder RequireScreenWhenReady(this RouteHandlerBuilder builder, string screen) =>
        builder
            .WithMetadata(new AccessRule("RequireScreenWhenReady", screen))
            .AddEndpointFilter(async (ctx, next) =>
                await IsReadyAsync(ctx.HttpContext)
                    ? await RequireScreen(ctx, next, screen)
                    : await next(ctx));

    /// <summary>
    /// Shared readiness probe for the WhenReady gates. It honors request cancellation.
    /// </summary>
    private static async Task<bool> IsReadyAsync(HttpContext http)
    {
        var setup = http.RequestServices.GetRequiredService<ISetupService>();
        return (await setup.GetSummaryAsync(http.RequestAborted)).IsReady;
    }

    /// <summary>
    /// Order matters: authentication first, then the Admin bypass, then the ATK refusal, and the
    /// settings lookup last.
    /// </summary>
    private static async ValueTask<object?> RequireScreen(
        EndpointFilterInvocationContext ctx, EndpointFilterDelegate next, string screen)
    {
        var session = await ResolveSessionAsync(ctx.HttpContext);
        if (session is null) return Results.Unauthorized();

        // The role is normalized before any lookup, so the role-access dictionary must be keyed by
        // normalized role names.
        var role = OperatorRoles.Normalize(session.Operator.Role);
        // Admin is tested before ATK and before the settings lookup, so an Admin passes even when
        // the settings grant the role no screens.
        if (OperatorRoles.IsAdmin(role)) return await next(ctx);
        // ATK is refused here whatever the role-access settings list for it.
        if (OperatorRoles.IsAtk(role))
            return Results.Json(new { error = "Llogaria ATK është vetëm për lexim." }, statusCode: 403);

        var tillSettings = ctx.HttpContext.RequestServices.GetRequiredService<ITillSettingsService>();
        var roleAccess = await tillSettings.GetRoleAccessAsync(ctx.HttpContext.RequestAborted);
        // A role absent from the settings gets the same 403 as a role lacking the screen. Screen
        // names match case-insensitively.
        if (roleAccess.Access.TryGetValue(role, out var screens) &&
            screens.Contains(screen, StringComparer.OrdinalIgnoreCase))
            return await next(ctx);

        return Results.Json(new { error = "Roli juaj nuk e ka këtë faqe (Rolet)." }, statusCode: 403);
    }

    // ------------------------- permission gates -------------------------

    /// <summary>
    /// Require one permission key. Contexts without a session pass through.
    /// </summary>
    public static RouteHandlerBuilder RequirePermission(this RouteHandlerBuilder builder, string key) =>
        builder
            .WithMetadata(new PermissionRule([key]))
            .AddEndpointFilter((ctx, next) => CheckPermissions(ctx, next, [key]));

    /// <summary>
    /// Require permissions declared statically AND resolved dynamically per
    /// request (e.g. a boolean body field that opens a second permission).
    /// <paramref name="declared"/> keys become the endpoint metadata;
    /// <paramref name="needed"/> keys are the ones actually checked (they
    /// may differ when conditional).
    /// </summary>
    public static RouteHandlerBuilder RequirePermissionWhen(this RouteHandlerBuilder builder,
        Func<EndpointFilterInvocationContext, Task<IReadOnlyList<string>>> needed, params string[] declared) =>
        builder
            .WithMetadata(new PermissionRule(declared))
            .AddEndpointFilter(async (ctx, next) => await CheckPermissions(ctx, next, await needed(ctx)));

    /// <summary>
    /// Typed variant: resolve the required key(s) from the first bound body of
    /// type <typeparamref name="TBody"/> in the filter context's arguments.
    /// The declared metadata remains the static contract.
    /// </summary>
    public static RouteHandlerBuilder RequirePermissionFor<TBody>(this RouteHandlerBuilder builder,
        Func<TBody, IReadOnlyList<string>> needed, params string[] declared) =>
        builder.RequirePermissionWhen(ctx =>
        {
            // Takes the first argument assignable to TBody. If several handler parameters match,
            // later ones are ignored.
            var body = ctx.Arguments.OfType<TBody>().FirstOrDefault();
            return Task.FromResult(body is null ? (IReadOnlyList<string>)[] : needed(body));
        }, declared);

    /// <summary>Whether the current session holds the permission; true when there is no session.</summary>
    public static async Task<bool> HasPermissionAsync(HttpContext http, string key)
    {
        var session = await ResolveSessionAsync(http);
        if (session is null) return true; // anonymous-allowed behind their own gate
        var perms = http.RequestServices.GetRequiredService<PermissionService>();
        return await perms.CanAsync(session.Operator.Id, session.Operator.Role, key, http.RequestAborted);
    }

    /// <summary>
    /// Enforces the keys resolved for this request, not the declared metadata, so the two lists may
    /// differ.
    /// </summary>
    private static async ValueTask<object?> CheckPermissions(
        EndpointFilterInvocationContext ctx, EndpointFilterDelegate next, IReadOnlyList<string> keys)
    {
        // An empty key list skips session resolution entirely. RequirePermissionFor produces one
        // when no body of the expected type was bound, so such a request passes unchecked.
        if (keys.Count > 0)
        {
            var session = await ResolveSessionAsync(ctx.HttpContext);
            // Without a session the permission check is skipped. Authentication has to come from a
            // separate gate such as RequireOperator.
            if (session is not null)
            {
                var perms = ctx.HttpContext.RequestServices.GetRequiredService<PermissionService>();
                var denied = await perms.DeniedAsync(session.Operator.Id, session.Operator.Role,
                    ctx.HttpContext.RequestAborted);
                // Keys are tested in the order given and only the first denied one is reported.
                // Example: keys [a, b] with both denied returns a 403 naming a.
                var blocked = keys.FirstOrDefault(denied.Contains);
                if (blocked is not null) return PermissionDenied(blocked);
            }
        }
        return await next(ctx);
    }

    /// <summary>
    /// The stable code and the offending key let clients react to a denial without parsing the
    /// localized message.
    /// </summary>
    public static IResult PermissionDenied(string key) =>
        Results.Json(new
        {
            error = "Nuk keni qasje për këtë funksion.",
            code = "permission_denied",
            permission = key
        }, statusCode: 403);

    /// <summary>Operator gate for a whole route group.</summary>
    public static RouteGroupBuilder RequireOperator(this RouteGroupBuilder group) =>
        group
            .WithMetadata(new AccessRule("RequireOperator"))
            .AddEndpointFilter(RequireOperator);

    /// <summary>
    /// The session resolved by the access filters: the current operator's id
    /// and role, visible so endpoints can do role-aware work without
    /// re-resolving the token.
    /// </summary>
    public static SessionInfoDto? CurrentSession(this HttpContext http) =>
        http.Items.TryGetValue(SessionItem, out var value) ? value as SessionInfoDto : null;

    /// <summary>Role of the current session; null when anonymous.</summary>
    public static string? CurrentRole(HttpContext http) => CurrentSession(http)?.Operator.Role;

    /// <summary>
    /// Forbid the endpoint for the auditor-only ATK role.
    /// </summary>
    public static RouteHandlerBuilder ForbidAtk(this RouteHandlerBuilder builder) =>
        builder.AddEndpointFilter(ForbidAtk);

    /// <summary>Group-wide ATK read-only gate (mirrors <see cref="RequireOperator(RouteGroupBuilder)"/>).</summary>
    public static RouteGroupBuilder ForbidAtk(this RouteGroupBuilder group) =>
        group.AddEndpointFilter(ForbidAtk);

    private static async ValueTask<object?> ForbidAtk(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var session = await ResolveSessionAsync(ctx.HttpContext);
        // An anonymous request passes this gate, because only a resolved ATK session is refused.
        if (session is not null && OperatorRoles.IsAtk(session.Operator.Role))
            return Results.Json(new { error = "Llogaria ATK është vetëm për lexim." }, statusCode: 403);

        return await next(ctx);
    }

    /// <summary>Logged-in operator id, for endpoints behind RequireOperator/RequireAdmin.</summary>
    public static Guid CurrentOperatorId(this HttpContext http) =>
        CurrentSession(http)?.Operator.Id
        ?? throw new InvalidOperationException("Endpoint used without RequireOperator/RequireAdmin.");

    private static async ValueTask<object?> RequireOperator(
        EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var session = await ResolveSessionAsync(ctx.HttpContext);
        // Any valid session passes whatever its role, ATK included. Pair this with ForbidAtk where
        // writes must be blocked.
        if (session is null)
            return Results.Unauthorized();

        return await next(ctx);
    }

    private static async ValueTask<object?> RequireAdmin(
        EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var session = await ResolveSessionAsync(ctx.HttpContext);
        if (session is null)
            return Results.Unauthorized();

        // Checks the Admin role, which is distinct from the Administrator role checked by
        // RequireAdministrator.
        if (!OperatorRoles.IsAdmin(session.Operator.Role))
            return Results.Json(new { error = "Vetëm Admin mund ta ndryshojë këtë." }, statusCode: 403);

        return await next(ctx);
    }

    private static async ValueTask<object?> RequireAdministrator(
        EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var session = await ResolveSessionAsync(ctx.HttpContext);
        if (session is null)
            return Results.Unauthorized();

        // Stricter than RequireAdmin. An Admin who is not an Administrator gets 403 here.
        if (!OperatorRoles.IsAdministrator(session.Operator.Role))
            return Results.Json(new { error = "Vetëm DalroNix mund ta bëjë këtë." }, statusCode: 403);

        return await next(ctx);
    }

    /// <summary>
    /// Returns null when there is no bearer token or no matching session. It never throws for an
    /// anonymous caller.
    /// </summary>
    private static async ValueTask<SessionInfoDto?> ResolveSessionAsync(HttpContext http)
    {
        // Only a non-null session is ever cached, so an anonymous request re-reads the bearer
        // header in every filter that asks.
        if (CurrentSession(http) is { } existing)
            return existing;

        var token = TelvoBex.Endpoints.Auth.AuthEndpoints.ReadBearer(http.Request);
        if (token is null)
            return null;

        var auth = http.RequestServices.GetRequiredService<IAuthService>();
        // An unknown or expired token yields null, the same as a missing header, so callers cannot
        // tell the two apart.
        var session = await auth.GetSessionAsync(token, http.RequestAborted);
        // Null is never stored, which keeps the cache from hiding a session that shows up later in
        // the request.
        if (session is not null)
            http.Items[SessionItem] = session;
        return session;
    }

    /// <summary>
    /// Atk audit password gate:
    /// - atk session → pass straight through (no password needed).
    /// - otherwise demand X-Atk-Audit-Password, verified by
    ///   <see cref="ITillSettingsService.VerifyAtkAuditPasswordAsync"/>;
    ///   429 when locked out, 403 otherwise.
    /// </summary>
    public static RouteHandlerBuilder RequireAtkAuditPassword(this RouteHandlerBuilder builder) =>
        builder
            .WithMetadata(new AccessRule("RequireAtkAuditPassword"))
            .AddEndpointFilter(async (ctx, next) =>
            {
                var session = await ResolveSessionAsync(ctx.HttpContext);
                // An ATK session skips the password. Every other caller, including anonymous ones,
                // must present the audit header.
                if (session is not null && OperatorRoles.IsAtk(session.Operator.Role))
                    return await next(ctx);

                var till = ctx.HttpContext.RequestServices.GetRequiredService<ITillSettingsService>();
                var presented = ctx.HttpContext.Request.Headers[AtkAuditPasswordHeader].ToString();
                var verdict = await till.VerifyAtkAuditPasswordAsync(presented, ctx.HttpContext.RequestAborted);
                if (!verdict.Ok)
                    return Results.Json(new { error = verdict.Error },
                        statusCode: verdict.Locked ? 429 : 403);

                return await next(ctx);
            });

    public const string AtkAuditPasswordHeader = "X-Atk-Audit-Password";
}
