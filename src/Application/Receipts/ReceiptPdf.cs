namespace TelvoBex.Application.Receipts;

/// <summary>
/// Quantity is a float while money values are decimal; QuantityDisplay, when set, is passed to the
/// quantity formatter together with the numeric values.
/// </summary>
public sealed record ReceiptLineDto(
    string Name, float Quantity, decimal UnitPrice,
    decimal LineTotal, string Vat, string? DiscountLabel, decimal? DiscountAmount,
    string? QuantityDisplay = null);

/// <summary>ДДС ставка за сметката — "Данъчна основа" на фискалната част.</summary>
public sealed record ReceiptVatDto(string Letter, decimal RatePercent, decimal Amount);

/// <summary>Заглавно-стойностен ред.</summary>
public sealed record ReceiptPairDto(string Label, string Value);
