/*
 * Signals an already registered supplier invoice, carrying the existing purchase's id.
 */
namespace TelvoBex.Features.Purchases;

public sealed class DuplicatePurchaseException(Guid existingId)
    : InvalidOperationException("Kjo faturë e furnitorit është regjistruar tashmë.")
{
    public Guid ExistingId { get; } = existingId;
}
