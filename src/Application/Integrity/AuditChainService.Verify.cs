using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Atk;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelvoBex.Domain;

namespace TelvoBex.Application.Integrity;

public sealed partial class AuditChainService
{
	/// <summary>
	/// Full proof: walks the audit chain in Seq order against the anchor the fiscal journal last
	/// recorded, then re-checks every signed coupon (<see cref="VerifyCouponsAsync"/>). Both verdicts
	/// land in <see cref="FiscalIntegrityState"/>; an acknowledged break is recorded there so it no
	/// longer blocks. Returns the chain verdict.
	/// </summary>
	public async Task<AuditChain.Result> VerifyAsync(CancellationToken ct = default)
	{
		// A corrupt or missing journal gives no anchor; the chain is then checked on its own.
		var journal = _journal.Read();
		var anchor = journal.Corrupt ? null : journal.Snapshot;
		var verifier = new AuditChain.Verifier(anchor?.AuditSeq ?? 0, anchor?.AuditHash);

		// Legacy rows (Seq 0) come first and are only counted; chained rows follow in Seq order.
		await foreach (var row in _db.AuditLogs.AsNoTracking()
			.OrderBy(x => x.Seq).ThenBy(x => x.Id)
			.AsAsyncEnumerable().WithCancellation(ct))
		{
			verifier.Add(row);
		}

		var result = verifier.Finish();
		if (!result.Ok && result.BrokenAtSeq is { } seq)
		{
			if (await IsAcknowledgedAsync(seq, ct))
			{
				_state.AcknowledgedBreakSeq = seq;
			}
			else
			{
				_logger.LogError("Audit chain broken at row {Seq}: {Reason}", seq, result.Reason);
			}
		}

		_state.Chain = result;
		_state.ChainCheckedAt = _clock.UtcNow;

		await VerifyCouponsAsync(ct);
		return result;
	}

	/// <summary>
	/// Re-checks every coupon in batches of <see cref="CouponBatch"/>: the stored signature over
	/// the signed PosCoupon (current key, else the key of the certificate on disk when it differs —
	/// counted as legacy), then the row against that payload (<see cref="CouponIntegrity.Mismatch"/>).
	/// Rows without a signed payload are counted as unsigned. The first bad coupon not yet
	/// acknowledged is reported; when every bad coupon is acknowledged the first of them is.
	/// </summary>
	public async Task<CouponIntegrity.Result> VerifyCouponsAsync(CancellationToken ct = default)
	{
		var (current, legacy) = LoadVerificationKeys();
		try
		{
			int checkedCount = 0, unsigned = 0, legacyKey = 0;
			(ulong Number, string Reason)? blocking = null;
			(ulong Number, string Reason)? acknowledged = null;

			for (var skip = 0; ; skip += CouponBatch)
			{
				var batch = await _db.Coupons.AsNoTracking()
					.Include(x => x.Lines)
					.Include(x => x.Payments)
					.Include(x => x.TaxGroups)
					// SQLite cannot order by an unsigned column; coupon numbers fit in a signed one.
					.OrderBy(x => (long)x.CouponNumber).ThenBy(x => x.Id)
					.Skip(skip).Take(CouponBatch)
					.ToListAsync(ct);

				foreach (var coupon in batch)
				{
					if (string.IsNullOrWhiteSpace(coupon.PosCouponBase64) || string.IsNullOrWhiteSpace(coupon.SignatureBase64))
					{
						unsigned++;
						continue;
					}

					checkedCount++;
					string? reason = null;
					if (current is not null && !SignatureValid(current, coupon.PosCouponBase64, coupon.SignatureBase64))
					{
						if (legacy is not null && SignatureValid(legacy, coupon.PosCouponBase64, coupon.SignatureBase64))
							legacyKey++;
						else
							reason = "nënshkrimi nuk përputhet me payload-in";
					}

					if (reason is null)
					{
						PosCoupon? signed = null;
						try
						{
							signed = PosCoupon.Parser.ParseFrom(Convert.FromBase64String(coupon.PosCouponBase64));
						}
						catch (Exception ex) when (ex is FormatException or Google.Protobuf.InvalidProtocolBufferException)
						{
							reason = "payload-i i nënshkruar nuk lexohet";
						}

						if (signed is not null)
							reason = CouponIntegrity.Mismatch(coupon, signed);
					}

					if (reason is null)
						continue;

					// Only bad rows reach the audit log lookup, so a clean pass costs no extra queries.
					if (await IsCouponAcknowledgedAsync(coupon.CouponNumber, ct))
						acknowledged ??= (coupon.CouponNumber, reason);
					else
						blocking ??= (coupon.CouponNumber, reason);
				}

				if (batch.Count < CouponBatch)
					break;
			}

			var bad = blocking ?? acknowledged;
			if (blocking is null && acknowledged is { } ack)
				_state.AcknowledgedCouponNumber = ack.Number;
			if (blocking is { } block)
				_logger.LogError("Coupon {CouponNumber} does not match its signed copy: {Reason}", block.Number, block.Reason);

			var result = new CouponIntegrity.Result(bad is null, checkedCount, unsigned, legacyKey, bad?.Number, bad?.Reason);
			_state.Coupons = result;
			_state.CouponsCheckedAt = _clock.UtcNow;
			return result;
		}
		finally
		{
			current?.Dispose();
			legacy?.Dispose();
		}
	}

	/// <summary>
	/// The current signing key (public part of the private key) and, when the certificate on disk
	/// holds a different key (a new key whose CSR was never signed), that certificate's key.
	/// Without any key the signature step is skipped and only the row-versus-payload check runs.
	/// </summary>
	private (ECDsa? Current, ECDsa? Legacy) LoadVerificationKeys()
	{
		ECDsa? current = null;
		ECDsa? legacy = null;
		try
		{
			if (_keys.HasPrivateKey && _keys.ReadPrivateKeyPem() is { Length: > 0 } pem)
			{
				current = ECDsa.Create();
				current.ImportFromPem(pem);
			}
		}
		catch (Exception ex) when (ex is CryptographicException or ArgumentException or IOException)
		{
			_logger.LogWarning(ex, "Fiscal signing key could not be read for the coupon check.");
			current?.Dispose();
			current = null;
		}

		try
		{
			if (_keys.HasCertificate && _keys.ReadCertificatePem() is { Length: > 0 } certPem)
			{
				using var cert = X509Certificate2.CreateFromPem(certPem);
				legacy = cert.GetECDsaPublicKey();
				if (legacy is not null && current is not null
					&& legacy.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(current.ExportSubjectPublicKeyInfo()))
				{
					legacy.Dispose();
					legacy = null;
				}
			}
		}
		catch (Exception ex) when (ex is CryptographicException or ArgumentException or IOException)
		{
			_logger.LogWarning(ex, "ATK certificate could not be read for the coupon check.");
			legacy?.Dispose();
			legacy = null;
		}

		// With no private key the certificate's key is the only one there is: use it as current.
		if (current is null && legacy is not null)
			(current, legacy) = (legacy, null);
		return (current, legacy);
	}
}
