using TelvoBex.Domain.Entities;

namespace TelvoBex.Application.Integrity;

/// <summary>sha=מתואם, b64, forensic; when .last is Mismatch/DbFailure: issuing is blocked.</summary>
public interface IFiscalIntegrityGuard
{
    /// <summary>
    /// The cached result of the last check; issuing is blocked while it shows a failure.
    /// </summary>
    FiscalIntegrityResult Last { get; }

    /// <summary>
    /// Runs a fresh check and updates Last.
    /// </summary>
    Task<FiscalIntegrityResult> CheckAsync(CancellationToken ct = default);

    /// <summary>Full integrity scan + outbox repair (backup-start safety gate).</summary>
    Task ReconcileAsync(CancellationToken ct = default);

    /// <summary>Coupon/cancel/return issuing calls CheckAsync first.</summary>
    Task EnsureCanIssueAsync(CancellationToken ct = default);

    /// <summary>S.E.T renderer + audit: verify before & after issue.</summary>
    Task RecordIssuedAsync(Coupon coupon, CancellationToken ct = default);
}
