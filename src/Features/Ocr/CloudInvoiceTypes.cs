/*
 * Immutable records for an invoice's parties, line items and per-rate VAT rows, with nearly every
 * field nullable so absent values can be kept as null.
 */
namespace TelvoBex.Features.Ocr;

public sealed record CloudInvoiceParty(
    string? Name,
    string? Nui,
    string? VatNumber,
    string? FiscalNumber,
    string? Address,
    string? City);

/// <summary>
/// The last three parameters default to null, so callers may omit them.
/// </summary>
public sealed record CloudInvoiceLine(
    string? Description,
    string? SupplierCode,
    string? Barcode,
    decimal? Quantity,
    string? Unit,
    decimal? UnitPrice,
    bool? UnitPriceIncludesVat,
    decimal? DiscountPercent,
    decimal? VatPercent,
    decimal? LineTotalExclVat,
    decimal? LineTotalInclVat,
    string? Confidence,
    bool? IsService = null,
    string? LotNo = null,
    string? ExpiryDate = null);

/// <summary>
/// Only VatPercent is required.
/// </summary>
public sealed record CloudVatRow(
    decimal VatPercent,
    decimal? Base,
    decimal? Vat);
