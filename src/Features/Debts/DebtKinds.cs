namespace TelvoBex.Features.Debts;

/// <summary>
/// Kinds of a coupon that carries a debt obligation (client-master §ניהול חובות).
/// Credit-payment coupons (Y) are NOT obligations — they SETTLE one: see
/// <c>DebtCouponProjection</c>.
/// </summary>
public static class DebtKinds
{
    /// <summary>
    /// Stored as text, so renaming these values breaks rows already saved.
    /// </summary>
    public const string Sale = "sale";

    /// <summary>
    /// חובה — a manual payment against a debt (קיזוז חובה, cash taken
    /// from the customer). It REDUCES the customer's balance; it is NOT an
    /// incoming cash payment, so it never enters the day's cash total or
    /// the shift's cash count. Debt ledger only — no fiscal doc is required
    /// (and payment issuance, correctly, never creates one).
    /// </summary>
    public const string Payment = "payment";

    /// <summary>Cancel of a sale coupon — admitted by reverse=true on debts/add.</summary>
    public const string Cancel = "cancel";

    /// <summary>Return (credit) of a sale coupon — its own obligation kind (הובא בחשבון).</summary>
    public const string Return = "return";

    /// <summary>
    /// Stored as text alongside the other kinds; the value must stay unchanged.
    /// </summary>
    public const string Reversal = "reversal";
}
