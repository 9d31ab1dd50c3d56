namespace TelvoBex.Features.SalesInvoices;

/// <summary>
/// A sales invoice already covers this sale; <see cref="ExistingId"/> names it.
/// </summary>
public sealed class DuplicateSalesInvoiceException(Guid existingId) : Exception
{
    /// <summary>The invoice that already names this sale.</summary>
    public Guid ExistingId { get; } = existingId;
}
