/*
 * Records for an OCR read: a request with base64 content and optional mode, a supplier draft, and
 * line drafts with amounts as minor-unit longs.
 */
namespace TelvoBex.Features.Ocr;

public sealed record OcrReadRequest(string ContentBase64, string? Mode = null);

public sealed record OcrSupplierDraft(Guid? PartnerId, string? PartnerName, string? Match, string? Name, string? Nui,
    string? VatNumber, string? FiscalNumber, string? Address, string? City);

/// <summary>
/// IsService, LotNo and ExpiryDate default to false or null, so callers may omit them.
/// </summary>
public sealed record OcrLineDraft(int LineNo, string? Description, string? SupplierCode, string? Barcode,
    decimal? Quantity, string? Unit, long? UnitPriceMinor, string? VatRate, long? GrossMinor,
    Guid? StockItemId, string? StockItemName, string? Match, string? Confidence, IReadOnlyList<string> Unsure,
    bool IsService = false, string? LotNo = null, string? ExpiryDate = null);
