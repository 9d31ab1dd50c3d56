/*
 * Sale keyed by a tax block code and coupon number; the issue time stays an unparsed local-time
 * string.
 */
namespace TelvoBex.Application.Coupons;

public sealed record TaxBlockSaleRequest(
    string TaxBlockCode,
    int TaxBlockCouponNo,
    string IssuedAtLocal,
    IReadOnlyList<SaleLineRequest> Lines,
    Guid? OperatorId = null,
    Guid? PosDeviceId = null,
    IReadOnlyList<SalePaymentRequest>? Payments = null,
    string? FreeText = null);
