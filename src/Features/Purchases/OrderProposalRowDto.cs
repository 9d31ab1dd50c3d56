/*
 * Carries one stock item's row of an order proposal: stock, sales figures, proposed quantity and
 * last supplier price.
 */
namespace TelvoBex.Features.Purchases;

public sealed record OrderProposalRowDto(
    Guid StockItemId, string Name, string Sku, string? UnitCode, decimal Quantity, decimal? MinQuantity,
    decimal SoldInPeriod, decimal WeeklySales, decimal Proposed,
    Guid? LastSupplierId, string? LastSupplierName, long? LastPriceMinor);
