namespace TelvoBex.Features.FastFood;

/// <summary>Create an order with its line items; optional bundled Sale.</summary>
public sealed record CreateOrderRequest(
    string Type,
    IReadOnlyList<OrderItemDto> Items,
    TelvoBex.Application.Coupons.SaleRequest? Sale = null);

/// <summary>
/// DeliveryCoupon is nullable, so null is a valid value the request can carry.
/// </summary>
public sealed record FastFoodSettingsDto(string? DeliveryCoupon);
public sealed record AttachOrderRequest(Guid CouponId);
/// <summary>
/// Status is a free-form string; this record does not restrict it to known values.
/// </summary>
public sealed record SetOrderStatusRequest(string Status);
