/*
 * Defines the VAT rate codes stored on invoice lines and turns a code into a whole percent.
 */
namespace TelvoBex.Features.Purchases;

/// <summary>დღგ-ის განაკვეთები: 18/8/0 და გათავისუფლებული (exempt).</summary>
public static class PurchaseVatRates
{
    public const string Standard = "18";
    public const string Reduced = "8";
    public const string Zero = "0";
    public const string Exempt = "exempt";

    /// <summary>
    /// Only "18" and "8" give a nonzero percent; "0", "exempt" and any unknown code all give 0, so
    /// PercentOf("exempt") is 0.
    /// </summary>
    public static int PercentOf(string rate) => rate switch
    {
        Standard => 18,
        Reduced => 8,
        _ => 0,
    };

    public static readonly HashSet<string> All = [Standard, Reduced, Zero, Exempt];
}
