using System.Text.Json.Serialization;

namespace TelvoBex.Features.SalesInvoices;

/// <summary>
/// Wire shape of one issued invoice in the list / detail responses. Amounts are carried in minor
/// units; the covering coupon number is written as a JSON string and may be read back from one.
/// </summary>
public sealed record SalesInvoiceSummaryDto(
    Guid Id,
    string Number,
    string Date,
    string DueDate,
    string Kind,
    string Status,
    Guid PartnerId,
    string BuyerName,
    long NetMinor,
    long VatMinor,
    long GrossMinor,
    string PaymentStatus,
    string? PaidOn,
    bool Overdue,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    ulong? CoveredByCouponNumber,
    DateTimeOffset CreatedAt);
