using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using static TelvoBex.Domain.AuditChain;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Infrastructure.Signing;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Application.Integrity;

/// <summary>
/// Verifies the signed fiscal journal's SHA-256 hash chain against the signature documents
/// (FRD 3.9, FR-15) and, on break detection, applies the fiscal-data tamper block plus the
/// TAKSË-118 recovery-key acknowledgement (BR-02).
/// </summary>
public sealed partial class AuditChainService : IAuditChainService
{
		private readonly TelradorDbContext _db;
		private readonly IFiscalJournal _journal;
		private readonly FiscalIntegrityState _state;
		private readonly ITelradorClock _clock;
	private readonly IRecoveryKeyStore _recoveryKeys;
	private readonly AttemptLimiter _limiter;
	private readonly IFiscalKeyStore _keys;
	private readonly Microsoft.Extensions.Logging.ILogger<AuditChainService> _logger;

		/// <summary>
		/// Audit action prefix written when a tampered coupon row is acknowledged
		/// (the coupon parallel of <see cref="AcknowledgeAction"/>). Detail line is
		/// <c>kupon={number}|arsye={reason}</c>.
		/// </summary>
		public const string AcknowledgeCouponAction = "Integrity.CouponTamperAcknowledged";

	/// <summary>
	/// Coupons are scanned in batches of this many rows.
	/// </summary>
	private const int CouponBatch = 500;

		public AuditChainService(
		        TelradorDbContext db,
		        IFiscalJournal journal,
		        FiscalIntegrityState state,
		        ITelradorClock clock,
	    IRecoveryKeyStore recoveryKeys,
	    AttemptLimiter limiter,
	    IFiscalKeyStore keys,
	    Microsoft.Extensions.Logging.ILogger<AuditChainService> logger)
		    {
		        _db = db;
		        _journal = journal;
		        _state = state;
		        _clock = clock;
		_recoveryKeys = recoveryKeys;
	    _limiter = limiter;
	    _keys = keys;
	    _logger = logger;
		    }

	/// <summary>
	///  Audit action prefix written when a chain break is formally acknowledged via the recovery key (TAKSË-118). Detail line is <c>seq={N}|arsye={reason}|tailSeq=...|tailHash=...</c>.
	/// </summary>
	public const string AcknowledgeAction = "Integrity.ChainBreakAcknowledged";

	/// <summary>
	/// Checks a row's base64 signature over the SHA-256 of its base64 protobuf payload;
	/// malformed base64 or a rejected signature count as invalid.
	/// </summary>
	private static bool SignatureValid(ECDsa ecdsa, string base64Protobuf, string base64Signature)
	{
		// Any malformed input must fail closed as "invalid" rather than throw, so one corrupt row
		// reads as tampering instead of aborting the whole walk.
		try
		{
			// The digest is taken over the UTF-8 bytes of the base64 text itself, not the decoded
			// protobuf, so the stored string must stay byte-for-byte as signed.
			var hash = SHA256.HashData(Encoding.UTF8.GetBytes(base64Protobuf));
			return ecdsa.VerifyHash(hash, Convert.FromBase64String(base64Signature));
		}
		catch (Exception ex) when (ex is FormatException or CryptographicException)
		{
			return false;
		}
	}

	/// <summary>
	///   TAKSË-118: acknowledge a detected chain break — or, failing that, a tampered coupon row —
	///   with the TCR recovery key. An audit row records who/when/what-was-bad, and a fresh
	///   verification is returned. A wrong key counts as a failed attempt and leaves the
	///   signals unchanged (FR-02.7.4). Throws <see cref="InvalidOperationException"/> when nothing
	///   is reported — there is nothing to acknowledge, and a standing acknowledgement for a
	///   situation that never arises urges the operator to expect it (SR-02).
	/// </summary>
  public async Task<Result> AcknowledgeBreakAsync(string recoveryKey, Guid? operatorId, CancellationToken ct = default)
  {
    // Shared, non-exempt lockout across both fiscal-integrity recovery paths
    // (chain-break and coupon-tamper). Brute-force on the recovery key would otherwise be
    // unbounded for anyone with SubmitFiscal. Valid-key retries stay throttled while locked;
    // the counter resets once the key verifies.
    if (_limiter.LockedFor("recovery") is { } lockWait)
      throw new AttemptsLockedException(lockWait);
    // A null key is treated as empty so it is rejected through the normal path and still counts as
    // a failed attempt.
    if (!_recoveryKeys.Verify(recoveryKey ?? string.Empty))
    {
      // Only a wrong key feeds the lockout counter; an empty or missing state is never reached
      // before this check.
      _limiter.Failure("recovery");
      _logger.LogWarning("Chain-break acknowledgement rejected (invalid recovery key).");
      throw new UnauthorizedAccessException("Invalid recovery key.");
    }
    // The counter resets only after the key verifies, so a locked caller must wait even with the
    // right key.
    _limiter.Success("recovery");

    // With no verdict yet there is nothing to acknowledge, so a fresh walk runs first to learn
    // whether anything blocks.
    if (_state.Chain is null)
      await VerifyAsync(ct);

    // The chain break takes precedence; a coupon tamper is acknowledged only when the chain does
    // not block, so one call never covers both.
    if (_state.ChainBlocks)
    {
      var found = _state.Chain!;
      // ChainBlocks guarantees Chain is non-null with a BrokenAtSeq, so the null-forgiving
      // accesses here cannot fail.
      var seq = found.BrokenAtSeq!.Value;
      _db.AuditLogs.Add(new AuditLog
      {
        OperatorId = operatorId,
        Action = AcknowledgeAction,
        EntityType = "AuditLog",
        EntityId = seq.ToString(),
        Details = $"seq={seq}|arsye={found.Reason}|tailSeq={found.TailSeq}|tailHash={found.TailHash}",
        At = _clock.UtcNow,
      });
      // The acknowledgement row is saved before re-verifying, so the verify that follows can find
      // it and lift the block.
      await _db.SaveChangesAsync(ct);
      _logger.LogWarning("Audit chain break at row {Seq} acknowledged by operator {OperatorId}.", seq, operatorId);
    }
    else if (_state.CouponsBlock)
    {
      var found = _state.Coupons!;
      // CouponsBlock guarantees Coupons and BadCouponNumber are set.
      var nr = found.BadCouponNumber!.Value;
      _db.AuditLogs.Add(new AuditLog
      {
        OperatorId = operatorId,
        Action = AcknowledgeCouponAction,
        EntityType = "Coupon",
        EntityId = nr.ToString(),
        Details = $"kupon={nr}|arsye={found.Reason}",
        At = _clock.UtcNow,
      });
      await _db.SaveChangesAsync(ct);
      _logger.LogWarning("Coupon {CouponNumber} tampering acknowledged by operator {OperatorId}.", nr, operatorId);
    }
    else
    {
      // SR-02 (critical review): never leave a standing acknowledgement for a break
      // that does not exist — it would urge the operator to expect the situation and
      // hush a genuine future tamper.
      throw new InvalidOperationException("Integriteti nuk raporton ndërhyrje; s'ka çfarë pranohet.");
    }
    // The returned result reflects the state after the acknowledgement was recorded, not the one
    // that triggered it.
    return await VerifyAsync(ct);
  }

	  private Task<bool> IsAcknowledgedAsync(long seq, CancellationToken ct)
	  {
	    // The trailing separator keeps seq=1 from matching a row written for seq=12.
	    var prefix = $"seq={seq}|";
	    return _db.AuditLogs.AsNoTracking().AnyAsync(
	      x => x.Action == AcknowledgeAction && x.Details != null && x.Details.StartsWith(prefix), ct);
	  }

	  /// <summary>True once this kupon number has been acknowledged after a tamper report.</summary>
	  private Task<bool> IsCouponAcknowledgedAsync(ulong couponNumber, CancellationToken ct)
	  {
	    // The trailing separator keeps kupon=5 from matching kupon=50.
	    var prefix = $"kupon={couponNumber}|";
	    return _db.AuditLogs.AsNoTracking().AnyAsync(
	      x => x.Action == AcknowledgeCouponAction && x.Details != null && x.Details.StartsWith(prefix), ct);
	  }
}
