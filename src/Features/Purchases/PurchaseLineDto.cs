/*
 * Immutable records for purchase attachments and purchase lines, with money amounts held as long
 * minor units.
 */
namespace TelvoBex.Features.Purchases;

public sealed record PurchaseAttachmentRequest(string FileName, string ContentBase64);

/// <summary>
/// LotNo and ExpiryDate are optional and default to null; dates are carried as strings.
/// </summary>
public sealed record PurchaseLineDto(Guid Id, int LineNo, Guid? StockItemId, string Description,
    decimal Quantity, long UnitPriceMinor, string VatRate, string Purpose, bool Deductible,
    long NetMinor, long VatMinor, long GrossMinor, long UnitCostMinor, string CostBasis,
    string? LotNo = null, string? ExpiryDate = null);
