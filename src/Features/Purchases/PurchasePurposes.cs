namespace TelvoBex.Features.Purchases;

/// <summary>შესყიდული საქონლის/მომსახურების მიზნობრიობა:
/// Resale = გასასხვისებელი, Expense = ხარჯი, Investment = საინვესტიციო.
/// </summary>
public static class PurchasePurposes
{
    public const string Resale = "Resale";
    public const string Expense = "Expense";
    public const string Investment = "Investment";

    /// <summary>
    /// A case-sensitive membership set, so "resale" is not accepted as Resale.
    /// </summary>
    public static readonly HashSet<string> All = [Resale, Expense, Investment];
}
