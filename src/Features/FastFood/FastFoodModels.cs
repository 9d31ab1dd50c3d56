namespace TelvoBex.Features.FastFood;

/// <summary>Delivery-fee coupon modes (client-master §10.3/§10.4).</summary>
public static class DeliveryCouponModes
{
    /// <summary>ברירת מחדל: קופון בהזמנה.</summary>
    public const string AtOrder = "at-order";

    /// <summary>קופון בזיכוי של השליח.</summary>
    public const string OnPayment = "on-payment";
}

/// <summary>
/// Stored as lowercase text; changing a value strands orders already saved.
/// </summary>
public static class OrderStatuses
{
    public const string Draft = "draft";
    public const string New = "new";
    public const string Ready = "ready";
    public const string Collected = "collected";
    public const string Cancelled = "cancelled";
}
