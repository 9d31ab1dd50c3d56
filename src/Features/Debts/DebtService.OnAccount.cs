using Microsoft.EntityFrameworkCore;

namespace TelvoBex.Features.Debts;

public sealed partial class DebtService
{
    /// <summary>
    /// The "sale" entry of a coupon sold on account and what of it is still open: the sale
    /// amount less the cancellations and returns already booked against it. Null when the
    /// coupon was not sold on account.
    /// </summary>
    public async Task<(Guid Partner, Guid SaleId, long OnAccountMinor)?> OnAccountAsync(Guid couponId, CancellationToken ct = default)
    {
        var sale = await _db.Set<DebtEntry>().AsNoTracking()
            .Where(e => e.CouponId == couponId && e.Kind == DebtKinds.Sale)
            .Select(e => new { e.Id, e.PartnerId, e.AmountMinor })
            .FirstOrDefaultAsync(ct);
        if (sale is null)
        {
            return null;
        }

        var offset = await _db.Set<DebtEntry>().AsNoTracking()
            .Where(e => e.ReversesId == sale.Id && (e.Kind == DebtKinds.Cancel || e.Kind == DebtKinds.Return))
            .SumAsync(e => e.AmountMinor, ct);
        return (sale.PartnerId, sale.Id, Math.Max(0, sale.AmountMinor + offset));
    }
}
