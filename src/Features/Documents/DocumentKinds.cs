/*
 * Defines document kind key strings; All holds just the sales invoice key.
 */
namespace TelvoBex.Features.Documents;

public static class DocumentKinds
{
    public const string SalesInvoice = "sales-invoice";

    public static readonly IReadOnlyList<string> All = [SalesInvoice];
}
