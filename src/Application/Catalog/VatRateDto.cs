/*
 * Carries one VAT letter with its rate percent and exempt and active flags.
 */
namespace TelvoBex.Application.Catalog;

public sealed record VatRateDto(string Letter, decimal RatePercent, bool IsExempt, bool IsActive);
