/*
 * Immutable input for creating a purchase; Lines may be null and OrderId defaults to null.
 */
namespace TelvoBex.Features.Purchases;

public sealed record CreatePurchaseRequest(
    Guid PartnerId,
    string Number,
    string Date,
    string? Kind,
    string? Notes,
    IReadOnlyList<PurchaseLineRequest>? Lines,
    Guid? OrderId = null);
