namespace TelvoBex.Application.Receipts;

/// <summary>
/// Builds receipts by coupon id or by public key, and the QR image for them.
/// </summary>
public interface IReceiptService
{
    /// <summary>Build rich receipt (authorized ~Allocated once coupon exists; Pending Approval for WithMaam + ATK trouble; TaxBlock: no VAT block / not valid for maam deduction).</summary>
    /// <param name="isCopy">The פעם שניה output: the same fiscal data marked העתק, with the printed date frozen to the FIRST printing.</param>
    Task<ReceiptDocument> GetAsync(Guid couponId, bool isCopy = false, CancellationToken ct = default);

    /// <summary>Resolve an issued receipt from its <c>s=</c> public-verification key (v9 §7.4); unknown key ⇒ null (never throws).</summary>
    Task<ReceiptDocument?> GetByPublicKeyAsync(string key, CancellationToken ct = default);

    /// <summary>Encode the public-verification URL as a QR PNG (no new package — QRCoder).</summary>
    Task<byte[]> GetQrPngAsync(Guid couponId, CancellationToken ct = default);
}
