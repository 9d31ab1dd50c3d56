namespace TelvoBex.Application.Coupons;

using TelvoBex.Domain.Enums;

/// <summary>
/// Stavka kupona za prikaz/PDF/ESC-POS. Iznosi su u DIN paricama (minor).
/// </summary>
public sealed record CouponLineDto(
    int LineNo,
    string Name,
    string UnitCode,
    float Quantity,
    long UnitPriceMinor,
    long LineTotalMinor,
    string VatLetter,
    string CategoryCode,
    string? DiscountLabel = null,
    long DiscountMinor = 0,
    long LineTotalMicro = 0,
    long DiscountMicro = 0,
    Guid? ArticleId = null);

/// <summary>Stavka plaćanja na kuponu. Iznos u paricama.</summary>
public sealed record CouponPaymentDto(PaymentMethod Method, long AmountMinor);
