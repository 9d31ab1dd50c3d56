namespace TelvoBex.Features.SalesInvoices;

/// <summary>Billing snapshot for buyer or seller.</summary>
public sealed record SalesInvoicePartyDto(
    string Name,
    string Kind,
    string Nui,
    string? FiscalNumber,
    string? PersonalNumber,
    string? VatNumber,
    string? Country,
    string? ForeignTaxId,
    string Address,
    string City,
    string Phone);

/// <summary>Invoice line.</summary>
public sealed record SalesInvoiceLineDto(
    Guid Id,
    int LineNo,
    Guid? ArticleId,
    string Description,
    string UnitCode,
    decimal Quantity,
    long UnitPriceMinor,
    string VatLetter,
    decimal VatPercent,
    long GrossMinor,
    long DiscountMinor);

/// <summary>VAT summary row in invoice.</summary>
public sealed record SalesInvoiceVatDto(
    string VatLetter,
    decimal VatPercent,
    long NetMinor,
    long VatMinor,
    long GrossMinor);
