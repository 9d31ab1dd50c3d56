namespace TelvoBex.Features.Ocr;

/// <summary>
/// Per-tenant OCR preferences: the WAN consent gate for the paid tier
/// (nothing leaves the tenant without an explicit “po” from the store)
/// and a personal-AI pause that stops the cloud assist without turning
/// the service off. A single per-database row.
/// </summary>
public sealed class OcrSettings
{
    /// <summary>Singleton key — one OCR settings row per database.</summary>
    public int Id { get; set; } = 1;

    /// <summary>When the store said “po”; null until then.</summary>
    public DateTimeOffset? ConsentAt { get; set; }

    /// <summary>Who gave the consent.</summary>
    public Guid? ConsentOperatorId { get; set; }

    /// <summary>Display name of whoever said “po” (admin).</summary>
    public string? ConsentBy { get; set; }

    /// <summary>
    /// User-level AI toggle: true stops the personal OCR cloud for this
    /// tenant, false allows it.
    /// </summary>
    public bool AiPaused { get; set; }
}

/// <summary>
/// One item-code mapping learned for a supplier: “this vendor sells us
/// our article X”. Every saved OCR line grows the memory, so the next
/// invoice from that supplier matches by itself.
/// </summary>
public sealed class OcrLineMapping
{
    /// <summary>
    /// A fresh Guid per instance, so rows added without an explicit Id never collide; EF is not
    /// asked to generate it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The matched partner (supplier).</summary>
    public Guid PartnerId { get; set; }

    /// <summary>The tenant's own article.</summary>
    public Guid StockItemId { get; set; }

    /// <summary>
    /// Supplier line key — the raw SKU when the supplier printed one,
    /// else the normalised article name.
    /// </summary>
    public string Key { get; set; } = "";

    /// <summary>How many accepted lines back this mapping — the confidence.</summary>
    public int Uses { get; set; }

    /// <summary>Last confirmation time (display only).</summary>
    public DateTimeOffset UpdatedAt { get; set; }
}
