namespace TelvoBex.Features.Purchases;

/// <summary>Rresht i faturës së blerjes siç vjen nga klienti.</summary>
public sealed record PurchaseLineRequest(
    Guid? StockItemId, string? Description, decimal Quantity, long UnitPriceMinor,
    string VatRate, string? Purpose, bool Deductible, string? LotNo = null, string? ExpiryDate = null);

/// <summary>
/// Date must be yyyy-MM-dd. Null or blank Kind means "Domestic". OrderId links an open order of the
/// same supplier that is marked received.
/// </summary>
public sealed record CreatePurchaseRequest(
    Guid PartnerId, string Number, string Date, string? Kind, string? Notes,
    IReadOnlyList<PurchaseLineRequest>? Lines,
    Guid? OrderId = null);

/// <summary>
/// The reason is trimmed, is required and may be at most 300 characters.
/// </summary>
public sealed record CancelPurchaseRequest(string Reason);

/// <summary>
/// Quantity is converted back from milli units. Cost is per unit in the basis named by CostBasis.
/// </summary>
public sealed record PurchaseLineDto(
    Guid Id, int LineNo, Guid? StockItemId, string Description, decimal Quantity, long UnitPriceMinor,
    string VatRate, string Purpose, bool Deductible, long NetMinor, long VatMinor, long GrossMinor,
    long UnitCostMinor, string CostBasis, string? LotNo, string? ExpiryDate);

/// <summary>
/// PartnerName is empty when the partner is not found. HasAttachment reflects whether a stored file
/// exists.
/// </summary>
public sealed record PurchaseSummaryDto(
    Guid Id, Guid PartnerId, string PartnerName, string Number, string Date, string Kind, string Status,
    long NetMinor, long VatMinor, long GrossMinor, int LineCount,
    bool HasAttachment, DateTimeOffset CreatedAt);

/// <summary>Çmimi i fundit me të cilin një artikull është faturuar nga një furnitor (§16a.2).</summary>
public sealed record PurchaseLastPriceDto(long UnitPriceMinor, string VatRate, string Date, string Number);

/// <summary>
/// FileName and ContentType are null when no file is attached. Lines are ordered by LineNo.
/// </summary>
public sealed record PurchaseDto(
    Guid Id, Guid PartnerId, string PartnerName, string Number, string Date, string Kind, string Status,
    string? Notes, long NetMinor, long VatMinor, long GrossMinor, bool BusinessWasVatPayer,
    DateTimeOffset CreatedAt, Guid? OperatorId, string? ByName, DateTimeOffset? CancelledAt, string? CancelReason,
    string? FileName, string? ContentType,
    IReadOnlyList<PurchaseLineDto> Lines);
