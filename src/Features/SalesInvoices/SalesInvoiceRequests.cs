namespace TelvoBex.Features.SalesInvoices;

/// <summary>A new sales invoice typed by hand. Dates are dd.mm.yyyy.</summary>
public sealed record CreateSalesInvoiceRequest(
    Guid PartnerId,
    string? Kind,
    string? DueDate,
    string? Notes,
    IReadOnlyList<SalesInvoiceLineRequest>? Lines,
    string? Language,
    IReadOnlyList<Guid>? BankAccountIds,
    Guid? TemplateId);

/// <summary>One line of a new invoice: an article, or free text with its own price.</summary>
public sealed record SalesInvoiceLineRequest(
    Guid? ArticleId,
    string? Description,
    decimal Quantity,
    long? UnitPriceMinor,
    string? VatLetter,
    string? UnitCode);

/// <summary>An invoice that covers a coupon already issued, found by id or by number.</summary>
public sealed record SalesInvoiceFromCouponRequest(
    Guid? CouponId,
    ulong? CouponNumber,
    Guid PartnerId,
    string? Notes,
    string? Language,
    IReadOnlyList<Guid>? BankAccountIds,
    Guid? TemplateId);

/// <summary>An invoice asked for at the till for the sale just made.</summary>
public sealed record TillSaleInvoiceRequest(Guid CouponId, Guid PartnerId);

/// <summary>Marks an invoice paid (with date dd.mm.yyyy and method) or unpaid.</summary>
public sealed record SalesInvoicePaymentRequest(bool Paid, string? PaidOn, string? Method);

public sealed record CancelSalesInvoiceRequest(string Reason);
