namespace TelvoBex.Application.Integrity;

/// <summary>
/// Process-wide holder for the resident fiscal integrity verdict the UI banner and
/// <c>integrity/status</c> endpoint read. Persists across scopes so an operator triage
/// query sees the most recently computed result, not a freshly-spawned <c>null</c>.
/// </summary>
public sealed class FiscalIntegrityState
{
  /// <summary>
  /// Read and replaced only through Interlocked so concurrent callers never see a half-written
  /// value.
  /// </summary>
  private string? _mismatch;

  /// <summary>
  /// Starts healthy so readers never see null before the first integrity pass.
  /// </summary>
  public FiscalIntegrityResult Last { get; set; } = FiscalIntegrityResult.Healthy();

  /// <summary>
  /// F-021 — atomically replaces the recorded fiscal-DB artifact-mismatch details without
  /// tearing the get/set pair, so a concurrent guard check cannot observe a torn value.
  /// Returns true when the recorded details actually changed.
  /// </summary>
  public bool NoteMismatch(string details)
  {
    // Comparison is by reference: an equal string held in a different instance still reports a
    // change.
    return Interlocked.Exchange(ref _mismatch, details) != details;
  }

  /// <summary>F-021 / F-029 — clears the recorded artifact mismatch without tearing the get/set pair.</summary>
  public void ForgetMismatch()
  {
    // Exchanging to null rather than assigning keeps the write consistent with NoteMismatch.
    Interlocked.Exchange(ref _mismatch, null);
  }

  /// <summary>Latest audited-chain verification; <c>null</c> until a verify has run.</summary>
  public TelvoBex.Domain.AuditChain.Result? Chain { get; set; }

  /// <summary>When <see cref="Chain"/> was computed (UTC); <c>null</c> if never.</summary>
  public DateTimeOffset? ChainCheckedAt { get; set; }

  /// <summary>
  /// The chain-break sequence that an operator has formally acknowledged via the recovery key
  /// (TAKSË-118). <c>ChainBlocks</c> evaluates false on this break only; a DIFFERENT
  /// mismatch detected later will block again.
  /// </summary>
  public long? AcknowledgedBreakSeq { get; set; }

  /// <summary>True when a detected, unacknowledged break must block fiscal operations (FR-22).</summary>
  public bool ChainBlocks =>
      Chain is { Ok: false, BrokenAtSeq: not null } c && c.BrokenAtSeq != AcknowledgedBreakSeq;

  /// <summary>
  /// Latest coupon-table hash pass (FR-15); <c>null</c> until one has run. Separate from
  /// <see cref="Chain"/> because coupons can break while the chain is clean, and a chain
  /// break must never mask coupon tampering.
  /// </summary>
  public TelvoBex.Domain.CouponIntegrity.Result? Coupons { get; set; }

  /// <summary>When <see cref="Coupons"/> was computed (UTC); <c>null</c> if never.</summary>
  public DateTimeOffset? CouponsCheckedAt { get; set; }

  /// <summary>The tampered coupon number an operator has acknowledged via the recovery key.</summary>
  public ulong? AcknowledgedCouponNumber { get; set; }

  /// <summary>True when a coupon-tamper report blocks fiscal operations (FR-22, BR-02).</summary>
  public bool CouponsBlock =>
      Coupons is { Ok: false, BadCouponNumber: not null } c && c.BadCouponNumber != AcknowledgedCouponNumber;
}
