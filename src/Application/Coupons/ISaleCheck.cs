/*
 * Sale validation contract; SaleIssuedAsync defaults to doing nothing, so only CheckSaleAsync must
 * be implemented.
 */
namespace TelvoBex.Application.Coupons;

public interface ISaleCheck
{
    Task CheckSaleAsync(IReadOnlyList<SaleCheckLine> lines, SaleCheckOptions options, CancellationToken ct = default);

    Task SaleIssuedAsync(Guid couponId, ulong couponNumber, CancellationToken ct = default) => Task.CompletedTask;
}
