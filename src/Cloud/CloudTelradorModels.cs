/*
 * Immutable records carry coupon lines, payments and VAT tax groups in for ingest, a
 * count-and-errors summary back, and a device's article catalog, keeping money as long integers.
 */
namespace TelvoBex.Cloud;

/// <summary>
/// Quantity is a float, but the unit price, line total and discount are whole long values.
/// </summary>
public sealed record CloudCouponLineIngest(
    int LineNo,
    string Name,
    string UnitCode,
    float Quantity,
    long UnitPriceMinor,
    long LineTotalMinor,
    string? VatLetter,
    string? CategoryCode,
    string? DiscountLabel,
    long DiscountMinor);

public sealed record CloudCouponPaymentIngest(string Method, long AmountMinor);

public sealed record CloudCouponTaxGroupIngest(string VatLetter, long TotalForTaxMinor, long TotalTaxMinor);

/// <summary>
/// The Received, Created and Updated counts come with a list of error messages.
/// </summary>
public sealed record CloudCouponIngestResponse(
    int Received,
    int Created,
    int Updated,
    IReadOnlyList<string> Errors);

public sealed record CloudCatalogIngestRequest(Guid DeviceId, IReadOnlyList<CloudCatalogArticleIngest> Articles);
