/*
 * Serialises protobuf coupon messages to base64 and pairs each with a signature from an
 * IFiscalSigner, which is given the base64 text rather than raw bytes. The citizen QR joins
 * payload and signature with "|", and TryParseCitizenQr splits that back apart without checking
 * the signature.
 */
using Atk;
using Google.Protobuf;

namespace TelvoBex.Infrastructure.Signing;

/// <summary>
/// Encodes ESIC coupon messages for SDC (<c>POST /v1/Invoices</c>) and buyer QR (ES-TCR v18 §6.6).
/// </summary>
public static class FiscalCouponCodec
{
    public static string ToBase64(IMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return Convert.ToBase64String(message.ToByteArray());
    }

    public static (string PayloadBase64, string SignatureBase64) SignPosCoupon(PosCoupon posCoupon, IFiscalSigner signer)
    {
        ArgumentNullException.ThrowIfNull(posCoupon);
        ArgumentNullException.ThrowIfNull(signer);

        var payload = ToBase64(posCoupon);
        // The signature covers the base64 string produced above, so a verifier must use the same
        // encoded text.
        var signature = signer.SignBase64Protobuf(payload);
        return (payload, signature);
    }

    /// <returns><c>citizenCouponBase64|citizenSignatureBase64</c></returns>
    public static string BuildCitizenQr(CitizenCoupon citizenCoupon, IFiscalSigner signer)
    {
        ArgumentNullException.ThrowIfNull(citizenCoupon);
        ArgumentNullException.ThrowIfNull(signer);

        var payload = ToBase64(citizenCoupon);
        var signature = signer.SignBase64Protobuf(payload);
        // A "|" separator cannot collide with either half, since base64 output never contains that
        // character.
        return $"{payload}|{signature}";
    }

    public static bool TryParseCitizenQr(string qr, out string payloadBase64, out string signatureBase64)
    {
        payloadBase64 = string.Empty;
        signatureBase64 = string.Empty;
        if (string.IsNullOrWhiteSpace(qr))
            return false;

        // Splitting into at most two parts keeps any further "|" inside the signature half; "abc|"
        // fails because the second part is empty.
        var parts = qr.Split('|', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
            return false;

        payloadBase64 = parts[0];
        signatureBase64 = parts[1];
        return true;
    }

    /// <summary>
    /// Copies common shared fields from PosCoupon (for demo / test signatures over CitizenCoupon).
    /// </summary>
    public static CitizenCoupon ToCitizenCoupon(PosCoupon pos)
    {
        ArgumentNullException.ThrowIfNull(pos);
        var citizen = new CitizenCoupon
        {
            BusinessId = pos.BusinessId,
            CouponId = pos.CouponId,
            BranchId = pos.BranchId,
            PosId = pos.PosId,
            VerificationNo = pos.VerificationNo,
            Type = pos.Type,
            Time = pos.Time,
            Total = pos.Total,
            TotalTax = pos.TotalTax,
            TotalNoTax = pos.TotalNoTax
        };
        // TaxGroups is a repeated field and cannot be assigned in the initializer, so it is filled
        // afterwards.
        citizen.TaxGroups.AddRange(pos.TaxGroups);
        return citizen;
    }
}
