namespace TelvoBex.Features.SalesInvoices;

/// <summary>
/// A sales invoice already covers this sale; <see cref="ExistingId"/> names it.
/// </summary>
public sealed class DuplicateSalesInvoiceException(Guid existingId, string number)
    : Exception($"Kjo shitje është faturuar tashmë me faturën {number}.")
{
    /// <summary>The invoice that already names this sale.</summary>
    public Guid ExistingId { get; } = existingId;
}
