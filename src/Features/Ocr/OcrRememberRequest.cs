/*
 * Immutable records pairing recognised line identifiers with a chosen stock item for one partner.
 */
namespace TelvoBex.Features.Ocr;

public sealed record OcrRememberLine(
    string? SupplierCode,
    string? Barcode,
    string? Description,
    Guid StockItemId);

public sealed record OcrRememberRequest(Guid PartnerId, IReadOnlyList<OcrRememberLine> Lines);
