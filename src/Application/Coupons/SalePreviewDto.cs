/*
 * Immutable records describe a sale quote: amounts for each line, overall totals, and tax groups
 * keyed by VAT letter, all held as whole-number long values.
 */
using System;
using System.Collections.Generic;

namespace TelvoBex.Application.Coupons;

public sealed record SaleQuoteLineDto(
    int Index,
    string Name,
    string VatLetter,
    long LineTotalMicro,
    long DiscountMicro,
    string DiscountLabel
);

/// <summary>
/// SubtotalMicro carries the Micro suffix, while the other totals carry Minor.
/// </summary>
public sealed record SaleQuoteDto(
    long SubtotalMicro,
    long TotalDiscountMinor,
    string TotalDiscountLabel,
    long TotalMinor,
    long TotalTaxMinor,
    long TotalNoTaxMinor,
    IReadOnlyList<SaleQuoteLineDto> Lines,
    IReadOnlyList<CouponTaxGroupDto> TaxGroups
);

/// <summary>
/// Pairs a taxable total with its tax under one VAT letter.
/// </summary>
public sealed record CouponTaxGroupDto(
    string VatLetter,
    long TotalForTaxMinor,
    long TotalTaxMinor
);
