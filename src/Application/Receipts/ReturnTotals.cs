/*
 * Works out the balance left on a sale after returns. EarlierReturnTotalsAsync collects the totals
 * of return and cancel coupons that come before the current one, and RemainingEuro subtracts them
 * from the sale total.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Application.Coupons;
using TelvoBex.Domain.Enums;
using TelvoBex.Persistence;

namespace TelvoBex.Application.Receipts;

/// <summary>
/// Remaining ("MBETUR") balance when a sale has earlier partial returns.
/// Earlier returns are decided by issue time, then row creation time.
/// </summary>
public static class ReturnTotals
{
    public static decimal RemainingEuro(
        long saleTotalMinor,
        IEnumerable<long> earlierReturnTotalsMinor,
        long thisReturnTotalMinor)
    {
        // Absolute values keep the sum correct whether returns are stored signed or not. For
        // example, sale 1290, earlier [-400] and this -300 give 590, and a negative result is
        // clamped to zero.
        long returned = earlierReturnTotalsMinor.Sum(Math.Abs);
        long remaining = saleTotalMinor - returned - Math.Abs(thisReturnTotalMinor);
        return FiscalMoney.TotalEuro(Math.Max(0, remaining));
    }

    public static async Task<IReadOnlyList<long>> EarlierReturnTotalsAsync(
        TelradorDbContext db,
        ulong saleCouponNumber,
        Guid thisCouponId,
        long thisIssuedAtUnix,
        DateTimeOffset thisCreatedAt,
        CancellationToken ct = default)
    {
        var earlier = await db.Coupons.AsNoTracking()
            .Where(x =>
                x.ReferenceCouponNumber == saleCouponNumber &&
                (x.Type == FiscalCouponType.Cancel || x.Type == FiscalCouponType.Return) &&
                x.Id != thisCouponId)
            .Select(x => new { x.TotalMinor, x.IssuedAtUnix, x.CreatedAt })
            .ToListAsync(ct);

        // The ordering test runs on the loaded rows: an earlier issue time wins, and creation time
        // breaks ties. A row equal in both is not counted as earlier.
        return earlier
            .Where(x => x.IssuedAtUnix < thisIssuedAtUnix ||
                        (x.IssuedAtUnix == thisIssuedAtUnix && x.CreatedAt < thisCreatedAt))
            .Select(x => x.TotalMinor)
            .ToList();
    }
}
