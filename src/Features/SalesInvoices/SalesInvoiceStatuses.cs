namespace TelvoBex.Features.SalesInvoices;

/// <summary>Sales invoice statuses.</summary>
public static class SalesInvoiceStatuses
{
    /// <summary>Issued status.</summary>
    public const string Issued = "Issued";
    /// <summary>Cancelled status.</summary>
    public const string Cancelled = "Cancelled";
}

/// <summary>Sales invoice payment statuses.</summary>
public static class SalesInvoicePayment
{
    /// <summary>Unpaid status.</summary>
    public const string Unpaid = "Unpaid";

    /// <summary>Paid status.</summary>
    public const string Paid = "Paid";
}
