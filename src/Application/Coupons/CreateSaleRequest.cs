/*
 * Sale request records for a single item line and a single payment; price and amount fields are
 * nullable, so callers can leave them unset.
 */
using TelvoBex.Domain.Enums;

namespace TelvoBex.Application.Coupons;

/// <summary>
/// Discount and surcharge can each be given as a percent, a minor amount or a micro amount; all of
/// these default to null, and Included defaults to false.
/// </summary>
public sealed record SaleLineRequest(
    Guid? ArticleId,
    string? Name,
    long? UnitPriceMinor,
    float Quantity,
    string VatLetter,
    string? UnitCode,
    string? CategoryCode,
    decimal? DiscountPercent = null,
    long? DiscountAmountMinor = null,
    decimal? SurchargePercent = null,
    long? SurchargeAmountMinor = null,
    long? DiscountAmountMicro = null,
    long? SurchargeAmountMicro = null,
    bool Included = false);

public sealed record SalePaymentRequest(
    PaymentMethod Method,
    long? AmountMinor
);
