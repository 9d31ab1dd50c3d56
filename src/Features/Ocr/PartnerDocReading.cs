namespace TelvoBex.Features.Ocr;

/// <summary>
/// The fields read from a partner document (registration certificate, business or VAT letter).
/// Every field stays null when it was not read with certainty.
/// </summary>
public sealed record PartnerDocReading(
    string? Kind,
    string? Name,
    string? LegalName,
    string? Nui,
    string? Fiscal,
    string? Vat,
    string? Personal,
    string? Address,
    string? City,
    string? Phone,
    string? Email,
    string? Iban,
    string? Owner,
    IReadOnlyList<string> Warnings);
