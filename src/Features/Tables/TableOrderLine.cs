namespace TelvoBex.Features.Tables;

/// <summary>Una línea de un pedido de mesa (<see cref="TableOrder"/>, 1‑a‑N), marcada enviada (KOT) o no.
/// Las líneas anuladas no se borran; la cuenta del pedido es la suma de las líneas no anuladas.</summary>
public sealed class TableOrderLine
{
    /// <summary>
    /// The line keeps its own key; the order points to it only through OrderId, so the line is
    /// found by OrderId plus LineNo.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Pedido al que pertenece (FK a <see cref="TableOrder"/>).</summary>
    public Guid OrderId { get; set; }
    /// <summary>Orden entre las líneas del pedido (1‑based), para recuperarlas en orden.</summary>
    public int LineNo { get; set; }

    // Ítem congelado: se toma del artículo al añadir la línea y no cambia con la ficha del catálogo.
    public Guid ArticleId { get; set; }
    /// <summary>Nombre (denominación PV) congelado al cargar la línea (LOPD pto.2.3.5).</summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// Quantity in thousandths of the unit: 1500 means 1.5 units, so 1.5 KGM is stored as 1500 and
    /// 2 EA as 2000.
    /// </summary>
    public long QuantityMilli { get; set; }
    /// <summary>
    /// Unit price in minor currency units, frozen with the item; a line's amount is QuantityMilli ×
    /// UnitPriceMinor / 1000.
    /// </summary>
    public long UnitPriceMinor { get; set; }
    /// <summary>Unidad de medida congelada (código UN/ECE interno, p.ej. EA/KGM/LTR).</summary>
    public string UnitCode { get; set; } = "EA";
    /// <summary>Familia del artículo congelada, para el desglose fiscal del cobro (p.ej. FOOD/DRINK[/PC]).</summary>
    public string CategoryCode { get; set; } = "";
    /// <summary>
    /// Free text for the kitchen, capped at 120 characters by the mapping.
    /// </summary>
    public string? Note { get; set; }

    /// <summary>
    /// AddedBy is nullable, so a line may carry no operator.
    /// </summary>
    public DateTimeOffset AddedAt { get; set; }
    public Guid? AddedBy { get; set; }
    /// <summary>KOT: cuándo se envió a cocina/barra. Null = pendiente de enviar (no ha salido a producción).</summary>
    public DateTimeOffset? SentAt { get; set; }

    /// <summary>Anulación de la línea (merma). Null = viva. No se borran registros (LOPD pto.2.4.8).</summary>
    public DateTimeOffset? VoidedAt { get; set; }
    /// <summary>
    /// VoidedBy and VoidReason go with VoidedAt; a line counts as live only while VoidedAt is null.
    /// </summary>
    public Guid? VoidedBy { get; set; }
    public string? VoidReason { get; set; }

    /// <summary>Cantidad ya cobrada de esta línea (milésimas de <see cref="QuantityMilli"/>): los cobros
    /// parciales suman aquí hasta cubrirla (0 ≤ PaidQuantityMilli ≤ QuantityMilli). Días 8‑9: honrado en
    /// la vista (<c>GetOrderAsync</c>) y en la persistencia/restauración de la sesión de pedido.</summary>
    public long PaidQuantityMilli { get; set; }
}
