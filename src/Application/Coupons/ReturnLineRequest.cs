/*
 * Quantity is a float here, unlike the decimal quantity in SaleCheckLine.
 */
namespace TelvoBex.Application.Coupons;

public sealed record ReturnLineRequest(
    int LineNo,
    float Quantity);
