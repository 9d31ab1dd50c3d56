/*
 * Line checked before a sale; ArticleId may be null, and Included defaults to false.
 */
namespace TelvoBex.Application.Coupons;

public sealed record SaleCheckLine(Guid? ArticleId, string Name, decimal Quantity, bool Included = false);
