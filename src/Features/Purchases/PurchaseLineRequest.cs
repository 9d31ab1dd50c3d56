namespace TelvoBex.Features.Purchases;

/// <summary>One line of a purchase, as the interface sends it.</summary>
public sealed record PurchaseLineRequest(
    Guid? StockItemId,
    string? Description,
    decimal Quantity,
    long UnitPriceMinor,
    string VatRate,
    string? Purpose,
    bool Deductible = true,
    string? LotNo = null,
    string? ExpiryDate = null);
