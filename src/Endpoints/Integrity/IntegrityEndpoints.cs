using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using TelvoBex.Application.Integrity;
using TelvoBex.Endpoints.Security;

namespace TelvoBex.Endpoints.Integrity;

/// <summary>
/// API e integritetit fiskal: statusi i lirë, verifikimi i plotë sipas kërkesës dhe
/// pranimi nga admini i një çarjeje në zinxhir me çelësin e rikuperimit.
/// </summary>
public static class IntegrityEndpoints
{
    /// <summary>
    /// The status route has no admin requirement, while verify and acknowledge need an
    /// administrator.
    /// </summary>
    public static RouteGroupBuilder MapIntegrityEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/integrity").WithTags("Integrity");

        group.MapGet("/", async (IFiscalIntegrityGuard guard, FiscalIntegrityState state, Application.Ledger.ICouponLedger ledger, CancellationToken ct) =>
        {
            // Runs the gate check, then reports state as the guard left it alongside the ledger
            // status.
            var gate = await guard.CheckAsync(ct);
            return Results.Ok(new
            {
                ok = gate.Ok,
                code = gate.Code,
                message = gate.Message,
                chain = ChainView(state),
                coupons = CouponsView(state),
                ledger = ledger.Status()
            });
        })
        .WithName("IntegrityStatus");

        // Provë e plotë sipas kërkesës.
        group.MapPost("/verify", async (IAuditChainService chain, FiscalIntegrityState state, CancellationToken ct) =>
        {
            // Verification updates the shared state, so the views built afterwards reflect this
            // run.
            await chain.VerifyAsync(ct);
            return Results.Ok(new { chain = ChainView(state), coupons = CouponsView(state) });
        })
        .WithName("IntegrityVerifyNow").RequireAdministrator();

        // Pranim i çarjes vetëm nga admini — me çelësin e rikuperimit.
        group.MapPost("/acknowledge", async (AcknowledgeChainBreakRequest body, IAuditChainService chain, FiscalIntegrityState state, CancellationToken ct) =>
        {
            try
            {
                // A bad recovery key maps to 400, and an acknowledgement that cannot apply to the
                // current state maps to 409.
                await chain.AcknowledgeBreakAsync(body.RecoveryKey, body.OperatorId, ct);
                return Results.Ok(new { chain = ChainView(state), coupons = CouponsView(state) });
            }
            catch (UnauthorizedAccessException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { error = ex.Message });
            }
        })
        .WithName("IntegrityAcknowledgeBreak").RequireAdministrator();

        return group;
    }

    /// <summary>Pasqyra e verifikimit të kuponëve, ose null nëse ende nuk është bërë.</summary>
    public static object? CouponsView(FiscalIntegrityState state) => state.Coupons is { } result
        ? new
            {
                ok = result.Ok,
                checkedAt = state.CouponsCheckedAt,
                checked_ = result.Checked,
                unsigned = result.Unsigned,
                legacyKey = result.LegacyKey,
                badCouponNumber = result.BadCouponNumber?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                reason = result.Reason,
                acknowledged = result.BadCouponNumber is { } b && b == state.AcknowledgedCouponNumber,
                breakPending = state.CouponsBlock
            }
        : null;

    /// <summary>Pasqyra e zinxhirit, e njëjtë në statusin, /verify dhe /acknowledge.</summary>
    public static object? ChainView(FiscalIntegrityState state) => state.Chain is { } result
        ? new
            {
                ok = result.Ok,
                checkedAt = state.ChainCheckedAt,
                chained = result.Chained,
                legacy = result.Legacy,
                tailSeq = result.TailSeq,
                brokenAtSeq = result.BrokenAtSeq,
                reason = result.Reason,
                anchorChecked = result.AnchorChecked,
                acknowledged = result.BrokenAtSeq is { } b && b == state.AcknowledgedBreakSeq,
                breakPending = state.ChainBlocks
            }
        : null;
}

/// <summary>
/// Kërkesa e pranimit të çarjes: çelësi i rikuperimit dhe, sipas dëshirës, operatori.
/// </summary>
public sealed record AcknowledgeChainBreakRequest(string RecoveryKey, Guid? OperatorId = null);
