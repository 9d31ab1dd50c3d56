namespace TelvoBex.Features.Tables;

/// <summary>Días 8‑9 (cobro parcial por líneas): un vale emitido al cobrar un pedido/selección — un
/// pedido puede tener varios (0..n) si hubo cobros parciales. Precio con IVA incluido (cobro).</summary>
public sealed class TableOrderPayment
{
    /// <summary>
    /// One row per issued receipt; an order with partial payments has several rows sharing OrderId.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Pedido al que pertenece (FK a <see cref="TableOrder"/>).</summary>
    public Guid OrderId { get; set; }
    /// <summary>Vale generado (FK a <see cref="TelvoBex.Application.Coupons.CouponHeader"/>).</summary>
    public Guid CouponId { get; set; }
    /// <summary>Número del vale, congelado: el recibo y el modal de vuelta seleccionan cada cobro por este
    /// número sin tener que abrir el vale (ni cargar líneas). Backfilled en hijo->padre en migración.</summary>
    public ulong CouponNumber { get; set; }
    /// <summary>Total del vale (minor), IVA incluido.</summary>
    public long AmountMinor { get; set; }
    /// <summary>
    /// OperatorId is nullable, so a payment may be stored without an operator.
    /// </summary>
    public DateTimeOffset PaidAt { get; set; }
    public Guid? OperatorId { get; set; }
}
