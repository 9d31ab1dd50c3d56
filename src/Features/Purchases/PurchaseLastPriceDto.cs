namespace TelvoBex.Features.Purchases;

/// <summary>ბოლო შეყვანილი ფასი — ფასის ჩამოშვებისას წინასწარ შევსება (CONTRACTS §5.4).</summary>
public sealed record PurchaseLastPriceDto(
    long UnitPriceMinor,
    string VatRate,
    string Date,
    string Number
);
