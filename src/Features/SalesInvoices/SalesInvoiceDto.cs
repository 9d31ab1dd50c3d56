/*
 * Immutable records that carry one sales invoice, with its parties, amounts, lines, VAT groups and
 * optional bank accounts, shaped for System.Text.Json serialization.
 */
namespace TelvoBex.Features.SalesInvoices;

using System.Text.Json.Serialization;

/// <summary>
/// Dates are plain strings and amounts are whole long values. CoveredByCouponNumber is written as a
/// JSON string and read from either a string or a number, so a ulong above 2^53 stays exact for
/// clients that parse JSON numbers as doubles. Language defaults to "sq", and BankAccounts and
/// TemplateId default to null, when the caller leaves them out.
/// </summary>
public sealed record SalesInvoiceDto(
    Guid Id,
    string Number,
    string Date,
    string DueDate,
    string Kind,
    string Status,
    Guid PartnerId,
    SalesInvoicePartyDto Buyer,
    SalesInvoicePartyDto Seller,
    bool SellerWasVatPayer,
    Guid? CoveredByCouponId,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    ulong? CoveredByCouponNumber,
    string? Notes,
    long NetMinor,
    long VatMinor,
    long GrossMinor,
    string PaymentStatus,
    string? PaidOn,
    string? PaymentMethod,
    bool Overdue,
    DateTimeOffset CreatedAt,
    Guid? OperatorId,
    string? OperatorName,
    DateTimeOffset? CancelledAt,
    string? CancelReason,
    IReadOnlyList<SalesInvoiceLineDto> Lines,
    IReadOnlyList<SalesInvoiceVatDto> VatGroups,
    string Language = "sq",
    IReadOnlyList<SalesInvoiceBankDto>? BankAccounts = null,
    Guid? TemplateId = null);

/// <summary>A payment account listed on a sales invoice.</summary>
public sealed record SalesInvoiceBankDto(
    string BankName,
    string Iban,
    string? Swift,
    string? AccountHolder,
    string? Currency);
