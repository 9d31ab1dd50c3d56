using TelvoBex.Application.Coupons;

namespace TelvoBex.Features.Tables;

// Cobro parcial por líneas: una línea con la cantidad a cobrar.
public sealed record PayLineRequest(Guid LineId, decimal Quantity);

// Cobro del pedido completo, o de una selección de líneas/cantidades cuando <paramref name="Lines"/> viene
// informado (null = "cobrar toda la selección", no "no cobres nada"). El descuento por línea sigue viviendo
// en cada SalePaymentRequest (Discount*); los dos campos TotalDiscount* son el extra del modal de vuelta,
// aplicado SOLO a esta operación de cobro (nunca a un LifecycleSaveAsync aparte → no duplica): % sobre las
// líneas y/o un importe fijo fuera de cada una, que se reparten en el ticket como el modal.
public sealed record PayOrderRequest(
    IReadOnlyList<PayLineRequest>? Lines = null,
    IReadOnlyList<SalePaymentRequest>? Payments = null,
    decimal? TotalDiscountPercent = null,
    long? TotalDiscountAmountMinor = null);

/// <summary>
/// Closed tells whether this payment finished the order; AtkWarning is optional and null when
/// absent.
/// </summary>
public sealed record OrderPaidDto(TableOrderDto Order, CouponDto Coupon, bool Closed, string? AtkWarning = null);

// Cobro del historial del pedido: UN vale del cobro. Las líneas cobradas se calculan luego de la
// propia línea del vale (GetPaymentLinesAsync), sin cargarlas aquí — mantiene la lista ligera (preview/filtro
// del menú Devolución). Cobro informal sin vale de cliente (RfBtn sin NIF) → CouponId es Guid.Empty y el alta
// de devolución va a Tbai y no a Cuenta.
public sealed record TableOrderPaymentDto(Guid CouponId, [property: System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString | System.Text.Json.Serialization.JsonNumberHandling.WriteAsString)] ulong CouponNumber, long AmountMinor, DateTimeOffset PaidAt);
