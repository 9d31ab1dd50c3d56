using TelvoBex.Application.Setup;

namespace TelvoBex.Endpoints.Setup;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using global::TelvoBex.Application.Permissions;
using global::TelvoBex.Application.Licensing;
using global::TelvoBex.Cloud;
using global::TelvoBex.Domain.Entities;
using global::TelvoBex.Endpoints.Security;
using global::TelvoBex.Endpoints.Http;
using global::TelvoBex.Infrastructure.Security;
using global::TelvoBex.Persistence;

/// <summary>
/// Setup-wizard endpoints (TELVOBEX-BACKEND.md §5.5): the readiness summary, the
/// install-vs-invoice first-run decision, local tills, and the business / branch /
/// POS-device entities that make up "ready to issue invoices". Grouped under
/// <c>/api/setup</c>.
/// </summary>
public static class SetupEndpoints
{
    /// <summary>
    /// All setup routes are registered on one /api/setup group. The access wrappers are applied per
    /// endpoint, so a new route has no gate until it is wrapped.
    /// </summary>
    public static RouteGroupBuilder MapSetupEndpoints(this IEndpointRouteBuilder app)
    {
        // This tag is shared by every route in the group for API description grouping.
        var group = app.MapGroup("/api/setup").WithTags("Setup");

        // The summary is ungated because the wizard must read readiness before any PIN session
        // exists.
        group.MapGet("/summary", async (ISetupService setup, CancellationToken ct) =>
                Results.Ok(await setup.GetSummaryAsync(ct)))
            .WithName("SetupSummary");

        // Smart setup (TELVOBEX-SETUP.md §5.2–§6) ----------------------------------------

        // 5.2 — boot data: the debut state machine + system-detected facts.
        group.MapGet("/first-run/defaults", (IFirstRunService firstRun) =>
                Results.Ok(firstRun.GetDefaults()))
            .WithName("FirstRunDefaults");

        // 5.4 — one-click first-run: provision a local till, fingerprint this PC and
        // (by default) register the branch + POS device with the cloud, all in one step.
        // Unexpected failures answer 502 with a friendly message, never a 500 / stack trace.
        group.MapPost("/first-run", async (FirstRunRequest? body, IFirstRunService firstRun, ILoggerFactory logs, CancellationToken ct) =>
        {
            // Catch order matters here. ArgumentException, including ArgumentNullException,
            // becomes 400. InvalidOperationException and its subclasses, such as
            // ObjectDisposedException, become 409. The catch-all must stay last, or it would
            // swallow both typed mappings.
            try
            {
                return Results.Ok(await firstRun.CompleteAsync(body, ct));
            }
            catch (ArgumentException ex)
            {
                // Validation failures carry the service's message straight into a 400 body.
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                // State conflicts, such as first-run already having been done, answer 409 with the
                // service's message.
                return Results.Conflict(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                // Only the catch-all is logged with the full exception. The client gets the text
                // from FirstRunFailure.UserMessage instead of ex.Message, so internal details are
                // kept out of the 502 body.
                logs.CreateLogger("FirstRun").LogError(ex, "First-run failed");
                return Results.Json(new { error = FirstRunFailure.UserMessage(ex) }, statusCode: StatusCodes.Status502BadGateway);
            }
        })
            .WithName("FirstRunComplete");

        // 5.6 — product-key first-run: claim the PK, verify it live against ATK, provision
        // a fresh local till from ATK's identity (quarantine on mismatch), store the
        // sk_live_ secret, then do the unchanged first-run. Same failure handling as
        // above, plus typed mapping for the claim/activation paths.
        group.MapPost("/first-run/product-key", async (ProductKeyClaimRequest? body, IProductKeyClaimService claim, ILoggerFactory logs, CancellationToken ct) =>
        {
            // The more specific refusals must stay above the InvalidOperationException and
            // Exception catches. Moved lower, a cloud rejection or an ATK 404 would surface as a
            // 409 or a generic 502 with no machine-readable code.
            try
            {
                return Results.Ok(await claim.ClaimAsync(body, ct));
            }
            catch (ArgumentException ex)
            {
                // A malformed product-key request is rejected with 400 before any cloud call is
                // made.
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (TelvoBex.Cloud.CloudApiException ex) when (ex.IsRejection)
            {
                // The cloud stopped trusting this installation (revoked / deleted /
                // re-hosted tunnel). 400 carries a translated message + the raw code so the
                // wizard shows actionable copy instead of the generic "activation failed".
                logs.CreateLogger("FirstRun").LogError(
                    "Activation refused by the cloud: {Code} {Message}", ex.Code ?? "-", ex.Message);
                // This is a 400 rather than a 5xx because the cloud answered and refused. Code is
                // echoed raw, and may be null, so the wizard can branch on it while showing the
                // translated error.
                return Results.Json(new
                {
                    error = ProductKeyRefusals.MessageFor(ex.Code, ex.Message),
                    code = ex.Code,
                }, statusCode: StatusCodes.Status400BadRequest);
            }
            catch (AtkRegisterNotFoundException ex)
            {
                logs.CreateLogger("FirstRun").LogError("Activation refused by ATK (404): {Message}", ex.Message);
                // A 422 carries the identity that ATK did not recognise (nui, branch and POS ids),
                // so the wizard can show exactly which register lookup failed.
                return Results.Json(new
                {
                    error = ex.Message,
                    code = "atk_not_found",
                    nui = ex.Nui,
                    branchId = ex.BranchId,
                    posId = ex.PosId,
                }, statusCode: StatusCodes.Status422UnprocessableEntity);
            }
            catch (ProductKeyRequiredException ex)
            {
                // A 403 with a stable code lets the client tell "a product key is required" apart
                // from other refusals without parsing the message.
                return Results.Json(new { error = ex.Message, code = "product_key_required" }, statusCode: StatusCodes.Status403Forbidden);
            }
            catch (InvalidOperationException ex)
            {
                // The 409 exposes ex.Message to the client, so messages thrown as
                // InvalidOperationException on this path are user-facing text.
                logs.CreateLogger("FirstRun").LogError(ex, "Activation failed: {Message}", ex.Message);
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status409Conflict);
            }
            catch (Exception ex)
            {
                // This logs under the same "FirstRun" category as the plain first-run, so both
                // flows can be filtered together.
                logs.CreateLogger("FirstRun").LogError(ex, "Product-key first-run failed");
                return Results.Json(new { error = FirstRunFailure.UserMessage(ex) }, statusCode: StatusCodes.Status502BadGateway);
            }
        })
            .WithName("FirstRunProductKey");

        // Local tills (TELVOBEX-BACKEND.md §5.5, parity with PosAgentIDT).
        group.MapGet("/local-profiles", (ILocalProfileService profiles) =>
                Results.Ok(profiles.List()))
            .WithName("ListLocalProfiles");

        group.MapPost("/local-profiles", (CreateLocalProfileRequest? body, ILocalProfileService profiles) =>
        {
            try
            {
                // A null body or label is passed through as null. CreateAndSwitch decides what a
                // missing label means.
                return Results.Ok(profiles.CreateAndSwitch(body?.Label));
            }
            catch (InvalidOperationException ex)
            {
                // Here an InvalidOperationException means the till may not be created, so it maps
                // to 403. This differs from the 409 that activate uses for the same exception
                // type.
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status403Forbidden);
            }
        }).WithName("CreateLocalProfile");

        group.MapPost("/local-profiles/{id}/activate", (string id, ILocalProfileService profiles) =>
        {
            try
            {
                // An unknown or malformed id surfaces as ArgumentException (400). A switch the
                // current state refuses surfaces as InvalidOperationException (409).
                return Results.Ok(profiles.SwitchTo(id));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status409Conflict);
            }
        }).WithName("ActivateLocalProfile");

        // The recovery key is shown once and auto-saved to a .txt on the Desktop (design
        // spec §6 Step 4). While that file still exists this endpoint lets the wizard
        // re-display it for certainty; once setup completes it is removed. Recovery itself
        // (reset-admin below) always uses the encrypted .dat regardless.
        group.MapGet("/recovery/install-backup", async (
            ISetupService setup,
            IRecoveryKeyStore recovery,
            CancellationToken ct) =>
        {
            // Readiness is re-read on every request rather than cached, so the backup stops being
            // served as soon as setup completes, even while the .txt is still on disk.
            var summary = await setup.GetSummaryAsync(ct);
            if (summary.IsReady)
            {
                return Results.NotFound();
            }
            // EnsureCreated runs before the read so a wizard that reaches this step before any key
            // exists still gets a plaintext value back, not an empty or missing one.
            recovery.EnsureCreated();
            return Results.Ok(new { plaintext = recovery.ReadPlaintext() });
        }).WithName("RecoveryInstallBackup");

        // After the wizard completes the plaintext copy is deleted (design spec §6 Step
        // 4) — Admin, because destroying the backup copy is a setup-phase action too.
        // Idempotent: removing an already-absent file is a success, recorded in the audit log.
        EndpointAccess.RequireAdmin(group.MapDelete("/recovery/install-backup", async (
            IRecoveryKeyStore recovery,
            TelradorDbContext db,
            CancellationToken ct) =>
        {
            // Existence is sampled before deleting so the response and the audit entry can tell a
            // real removal from a repeat call. A second DELETE answers deleted=false and writes no
            // audit row, which keeps the log to one entry per actual removal.
            var existed = recovery.InstallBackupExists;
            // DeleteInstallBackup is called even when the file is absent, so the handler never
            // branches on a stale check before the delete.
            recovery.DeleteInstallBackup();
            if (existed)
            {
                db.AuditLogs.Add(new AuditLog
                {
                    Action = "Recovery.PlaintextDeleted",
                    EntityType = "RecoveryKey",
                    Details = "RECOVERY-KEY-SAVE-THIS.txt u fshi pas konfirmimit të Admin-it.",
                });
                // Saved only when a file was actually removed. An already-absent backup is still a
                // 200, which is what makes the endpoint idempotent.
                await db.SaveChangesAsync(ct);
            }
            // The exists flag is read again after the delete, so the caller sees the state on disk
            // rather than assuming the delete worked.
            return Results.Ok(new { deleted = existed, exists = recovery.InstallBackupExists });
        }).WithName("RecoveryInstallBackupDelete"));

        // Business (TELVOBEX-BACKEND.md §5.5). Reads are broader than writes: while the
        // till is still being set up an Operator's browser needs to read the wizard's
        // state, so writes are Admin-gated only once setup is complete.
        EndpointAccess.RequireOperatorWhenReady(group.MapGet("/business", async (ISetupService setup, CancellationToken ct) =>
        {
            // Reads of the business stay Operator-visible while setup runs, so the wizard in an
            // Operator's browser can show its progress.
            var business = await setup.GetBusinessAsync(ct);
            // A null business means none has been saved yet, so this is a 404, not an empty
            // object.
            return business is null ? Results.NotFound() : Results.Ok(business);
        }).WithName("GetBusiness"));

        EndpointAccess.RequireAdministratorWhenReady(group.MapPut("/business", async (UpsertBusinessRequest body, ISetupService setup, CancellationToken ct) =>
        {
            try
            {
                return Results.Ok(await setup.UpsertBusinessAsync(body, ct));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { error = ex.Message });
            }
        }).WithName("UpsertBusiness"));

        // Optional local logo (settings/logo) — a small uploadable image, used only to
        // print the business mark on receipts. Saved on the business form separately from
        // its other fields; clearing it removes the stored file.
        group.MapGet("/business/logo", async (IBusinessLogoStore logos, CancellationToken ct) =>
        {
            var png = await logos.ReadAsync(ct);
            // The body is always served as image/png. The store returns null when no logo is
            // stored, which gives a 404.
            return png is null ? Results.NotFound() : Results.File(png, "image/png");
        }).WithName("GetBusinessLogo");

        EndpointAccess.RequireAdminWhenReady(group.MapPut("/business/logo", async (UpsertBusinessLogoRequest body, ISetupService setup, CancellationToken ct) =>
        {
            try
            {
                // The image arrives as base64 in the body. Size and format are checked in the
                // service, and rejection surfaces as ArgumentException (400).
                return Results.Ok(await setup.SetLogoAsync(body.ImageBase64, ct));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { error = ex.Message });
            }
        }).WithName("UpsertBusinessLogo"));

        EndpointAccess.RequireAdminWhenReady(group.MapDelete("/business/logo", async (ISetupService setup, CancellationToken ct) =>
        {
            try
            {
                // Clearing the logo also removes the stored file. A conflict with current state
                // maps to 409.
                return Results.Ok(await setup.DeleteLogoAsync(ct));
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { error = ex.Message });
            }
        }).WithName("DeleteBusinessLogo"));

        // Branches (TELVOBEX-BACKEND.md §5.5).
        EndpointAccess.RequireOperatorWhenReady(group.MapGet("/branches", async (ISetupService setup, CancellationToken ct) =>
                Results.Ok(await setup.ListBranchesAsync(ct)))
            .WithName("ListBranches"));

        EndpointAccess.RequireAdminWhenReady(group.MapPost("/branches", async (UpsertBranchRequest body, ISetupService setup, CancellationToken ct) =>
        {
            try
            {
                var created = await setup.CreateBranchAsync(body, ct);
                // The Location header is built from the id the service assigned, matching the
                // route of the PUT below.
                return Results.Created($"/api/setup/branches/{created.Id}", created);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { error = ex.Message });
            }
        }).WithName("CreateBranch"));

        EndpointAccess.RequireAdminWhenReady(group.MapPut("/branches/{id:guid}", async (Guid id, UpsertBranchRequest body, ISetupService setup, CancellationToken ct) =>
        {
            try
            {
                var updated = await setup.UpdateBranchAsync(id, body, ct);
                // A null result from the service means no branch has this id, so it maps to 404.
                // Conflicts are not caught on update, unlike on create.
                return updated is null ? Results.NotFound() : Results.Ok(updated);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).WithName("UpdateBranch"));

        // POS devices (TELVOBEX-BACKEND.md §5.5).
        EndpointAccess.RequireOperatorWhenReady(group.MapGet("/pos-devices", async (ISetupService setup, CancellationToken ct) =>
                Results.Ok(await setup.ListPosDevicesAsync(ct)))
            .WithName("ListPosDevices"));

        EndpointAccess.RequireAdminWhenReady(group.MapPost("/pos-devices", async (UpsertPosDeviceRequest body, ISetupService setup, CancellationToken ct) =>
        {
            try
            {
                var created = await setup.CreatePosDeviceAsync(body, ct);
                // The Location header follows the same pattern as branches, using the id the
                // service assigned.
                return Results.Created($"/api/setup/pos-devices/{created.Id}", created);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { error = ex.Message });
            }
        }).WithName("CreatePosDevice"));

        EndpointAccess.RequireAdminWhenReady(group.MapPut("/pos-devices/{id:guid}", async (Guid id, UpsertPosDeviceRequest body, ISetupService setup, CancellationToken ct) =>
        {
            try
            {
                var updated = await setup.UpdatePosDeviceAsync(id, body, ct);
                // The same null-means-404 rule as the branch update. Only argument errors are
                // mapped to 400 here.
                return updated is null ? Results.NotFound() : Results.Ok(updated);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).WithName("UpdatePosDevice"));

        // Operators (TELVOBEX-BACKEND.md §5.5). Listing stays open (the POS login flow
        // needs to render the operator picker); writes are Admin-only, and the caller's
        // role is passed on so the service can refuse a disallowed change (403).
        group.MapGet("/operators", async (ISetupService setup, CancellationToken ct) =>
                Results.Ok(await setup.ListOperatorsAsync(ct)))
            .WithName("ListOperators");

        EndpointAccess.RequireAdminWhenReady(group.MapPost("/operators", async (UpsertOperatorRequest body, HttpContext http, ISetupService setup, CancellationToken ct) =>
        {
            try
            {
                // The role is taken from the request's session and passed down. The service throws
                // UnauthorizedAccessException for a change that role may not make, which maps to
                // 403 below.
                var created = await setup.CreateOperatorAsync(body, EndpointAccess.CurrentRole(http), ct);
                return Results.Created($"/api/setup/operators/{created.Id}", created);
            }
            catch (UnauthorizedAccessException ex)
            {
                // This catch must stay before ArgumentException. Both are needed because the
                // service signals permission and validation failures with different exception
                // types.
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status403Forbidden);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { error = ex.Message });
            }
        }).WithName("CreateOperator"));

        EndpointAccess.RequireAdminWhenReady(group.MapPut("/operators/{id:guid}", async (Guid id, UpsertOperatorRequest body, HttpContext http, ISetupService setup, CancellationToken ct) =>
        {
            try
            {
                // A null result from the update means no operator has this id.
                var updated = await setup.UpdateOperatorAsync(id, body, EndpointAccess.CurrentRole(http), ct);
                return updated is null ? Results.NotFound() : Results.Ok(updated);
            }
            catch (UnauthorizedAccessException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status403Forbidden);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).WithName("UpdateOperator"));

        EndpointAccess.RequireAdminWhenReady(group.MapDelete("/operators/{id:guid}", async (Guid id, HttpContext http, ISetupService setup, CancellationToken ct) =>
        {
            try
            {
                // A null result means the operator does not exist (404). A refused delete, thrown
                // as InvalidOperationException, maps to 400 here rather than 409.
                var result = await setup.DeleteOperatorAsync(id, EndpointAccess.CurrentRole(http), ct);
                return result is null ? Results.NotFound() : Results.Ok(result);
            }
            catch (UnauthorizedAccessException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status403Forbidden);
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).WithName("DeleteOperator"));

        // Recovery: reset an ADMIN PIN with the recovery key (TELVOBEX-BACKEND.md §5.3) —
        // no access gate, since the caller has no PIN session (same rule as login itself).
        group.MapPost("/recovery/reset-admin", async (ResetAdminPinRequest body, ISetupService setup, CancellationToken ct) =>
        {
            try
            {
                // A wrong recovery key is thrown as UnauthorizedAccessException but answered as
                // 400, the same as a malformed request. The response therefore does not signal an
                // authentication failure on this open endpoint.
                return Results.Ok(await setup.ResetAdminPinAsync(body, ct));
            }
            catch (UnauthorizedAccessException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { error = ex.Message });
            }
        }).WithName("ResetAdminPin");

        // Payment methods (parity with PosAgentIDT). Reads are Operator-visible (the
        // checkout needs the enabled list); writes are Admin-only, the same path as every
        // other setup write.
        ETagResponses.WithETag(EndpointAccess.RequireOperatorWhenReady(group.MapGet("/payments", async (ITillSettingsService till, CancellationToken ct) =>
                Results.Ok(await till.GetPaymentsAsync(ct)))
            .WithName("GetPaymentSettings")));

        EndpointAccess.RequireAdminWhenReady(group.MapPut("/payments", async (
                UpsertPaymentSettingsRequest body, ITillSettingsService till, CancellationToken ct) =>
        {
            try
            {
                // Payment settings are cached through the ETag on the GET above. A successful PUT
                // returns the new document so the client can refresh without an extra read.
                return Results.Ok(await till.UpsertPaymentsAsync(body, ct));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).WithName("UpsertPaymentSettings"));

        // Role ACLs. Reads are Operator-visible (every client enforces the same policy
        // it renders), writes Admin-only like every other setup write.
        ETagResponses.WithETag(EndpointAccess.RequireOperatorWhenReady(group.MapGet("/role-access", async (ITillSettingsService till, CancellationToken ct) =>
                Results.Ok(await till.GetRoleAccessAsync(ct)))
            .WithName("GetRoleAccess")));

        EndpointAccess.RequireAdminWhenReady(group.MapPut("/role-access", async (
                UpsertRoleAccessRequest body, ITillSettingsService till, CancellationToken ct) =>
        {
            try
            {
                // Role-access writes replace the policy that every client reads through the
                // ETagged GET.
                return Results.Ok(await till.UpsertRoleAccessAsync(body, ct));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).WithName("UpsertRoleAccess"));

        // Granular permissions (TELVOBEX-UI.md §5) — the row-level ACL layer on top of
        // the role toggles above. Reads and writes are Admin-only; writes pass the
        // caller's operator id so the service can guard against self-lockout.
        EndpointAccess.RequireAdminWhenReady(group.MapGet("/permissions", async (PermissionService permissions, CancellationToken ct) =>
                Results.Ok(await permissions.GetDocumentAsync(ct)))
            .WithName("GetPermissions"));

        EndpointAccess.RequireAdminWhenReady(group.MapPut("/permissions/roles", async (
                UpsertRolePermissionsRequest body, HttpContext http, PermissionService permissions, CancellationToken ct) =>
        {
            try
            {
                // The caller's operator id is null when there is no session, for example before
                // setup is ready. The service receives null in that case and cannot match the
                // caller against the changed roles.
                return Results.Ok(await permissions.SetRolesAsync(body, EndpointAccess.CurrentSession(http)?.Operator.Id, ct));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).WithName("UpsertRolePermissions"));

        EndpointAccess.RequireAdminWhenReady(group.MapPut("/permissions/operators/{id:guid}", async (
                Guid id, UpsertOperatorPermissionsRequest body, HttpContext http, PermissionService permissions, CancellationToken ct) =>
        {
            try
            {
                // The same nullable caller id as the role write. It lets the service refuse
                // changes that would remove the caller's own access.
                return Results.Ok(await permissions.SetOperatorAsync(id, body, EndpointAccess.CurrentSession(http)?.Operator.Id, ct));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).WithName("UpsertOperatorPermissions"));

        // UI language (parity with PosAgentIDT).
        group.MapGet("/ui-language", async (ITillSettingsService till, CancellationToken ct) =>
                Results.Ok(await till.GetUiLanguageAsync(ct)))
            .WithName("GetUiLanguage");

        // Argument errors are not caught here, unlike the other setup writes, so a thrown
        // exception leaves this handler unmapped.
        EndpointAccess.RequireAdminWhenReady(group.MapPut("/ui-language", async (
                UpsertUiLanguageRequest body, ITillSettingsService till, CancellationToken ct) =>
                Results.Ok(await till.UpsertUiLanguageAsync(body, ct)))
            .WithName("UpsertUiLanguage"));

        // Portal verification outbox status (settings/atk-audit).
        EndpointAccess.RequireOperatorWhenReady(group.MapGet("/atk-audit", async (ITillSettingsService till, CancellationToken ct) =>
                Results.Ok(await till.GetAtkAuditAsync(ct)))
            .WithName("GetAtkAudit"));

        // The group is returned so the caller can attach further conventions to every setup route
        // at once.
        return group;
    }
}
