namespace TelvoBex.Features.SalesInvoices;

/// <summary>
/// The kinds of sales invoice.
/// </summary>
public static class SalesInvoiceKinds
{
    /// <summary>The ordinary domestic sale.</summary>
    public const string Domestic = "Domestic";

    /// <summary>Services to a buyer abroad.</summary>
    public const string ServiceAbroad = "ServiceAbroad";

    /// <summary>Export of goods.</summary>
    public const string Export = "Export";

    /// <summary>
    /// The allowed set for SalesInvoice.Kind. Membership is ordinal and case-sensitive, so "export"
    /// is not "Export".
    /// </summary>
    public static readonly HashSet<string> All = [Domestic, ServiceAbroad, Export];
}

/// <summary>Payment methods.</summary>
public static class SalesInvoicePaymentMethods
{
    public const string Bank = "Bank";
    public const string Cash = "Cash";
    public const string Card = "Card";
    public const string Coupon = "Coupon";

    /// <summary>
    /// The allowed set for PaymentMethod, compared ordinally and case-sensitively.
    /// </summary>
    public static readonly HashSet<string> All = [Bank, Cash, Card, Coupon];
}
