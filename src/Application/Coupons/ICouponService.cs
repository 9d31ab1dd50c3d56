namespace TelvoBex.Application.Coupons;

public interface ICouponService
{
    /// <summary>
    /// Issues a fiscal sale coupon.
    /// </summary>
    Task<CouponDto> SaleAsync(SaleRequest request, CancellationToken ct = default);

    /// <summary>
    /// Preview (Principle #4): the AUTHORITATIVE tax split for an order, without issuing.
    /// Same calculator sale uses — printed guest checks reconcile with y-tashlum.
    /// </summary>
    Task<SaleQuoteDto> QuoteAsync(SaleRequest request, CancellationToken ct = default);

    /// <summary>
    /// Cancel and return produce coupons of their own and do not edit the original one.
    /// </summary>
    Task<CouponDto> CancelAsync(CancelRequest request, CancellationToken ct = default);

    Task<CouponDto> ReturnAsync(ReturnRequest request, CancellationToken ct = default);

    /// <summary>
    /// Issues a coupon through the tax-block path, which has its own request type.
    /// </summary>
    Task<CouponDto> TaxBlockSaleAsync(TaxBlockSaleRequest request, CancellationToken ct = default);

    Task<CouponDto> GetAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Returns at most the given number of coupons, 20 by default.
    /// </summary>
    Task<IReadOnlyList<CouponDto>> ListAsync(int take = 20, CancellationToken ct = default);

    /// <summary>
    /// Returns at most 50 tax-block coupons by default.
    /// </summary>
    Task<IReadOnlyList<CouponDto>> ListTaxBlockAsync(int take = 50, CancellationToken ct = default);
}
