/*
 * Debt amount is in minor units and defaults to zero, with no partner.
 */
namespace TelvoBex.Application.Coupons;

public sealed record SaleCheckOptions(
    bool AllowWithoutStock,
    string Reason,
    Guid? OperatorId,
    Guid? DebtPartnerId = null,
    long DebtAmountMinor = 0);
