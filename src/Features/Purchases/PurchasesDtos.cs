/*
 * Request and response records for purchase orders: a create request carries a partner and its
 * lines, and the returned order carries partner details, status, sending data and numbered lines.
 */
namespace TelvoBex.Features.Purchases;

/// <summary>
/// Quantity is a decimal, so fractional amounts fit; the expected price may be omitted and then
/// stays null.
/// </summary>
public sealed record PurchaseOrderLineRequest(Guid StockItemId, decimal Quantity, long? ExpectedPriceMinor = null);

/// <summary>
/// Creates a supplier-scoped purchase order.
/// </summary>
public sealed record CreatePurchaseOrderRequest(Guid PartnerId, string? Notes, IReadOnlyList<PurchaseOrderLineRequest> Lines);

public sealed record SendPurchaseOrderRequest(string To);

public sealed record PurchaseOrderLineDto(
    Guid Id,
    int LineNo,
    Guid StockItemId,
    string Description,
    string? Sku,
    string? UnitCode,
    decimal Quantity,
    long? ExpectedPriceMinor,
    decimal? ReceivedQuantity,
    long? ReceivedPriceMinor);

public sealed record PurchaseOrderDto(
    Guid Id,
    Guid PartnerId,
    string PartnerName,
    string? PartnerEmail,
    string Number,
    string Date,
    string Status,
    string? Notes,
    DateTimeOffset CreatedAt,
    DateTimeOffset? SentAt,
    string? SentTo,
    Guid? InvoiceId,
    IReadOnlyList<PurchaseOrderLineDto> Lines);
