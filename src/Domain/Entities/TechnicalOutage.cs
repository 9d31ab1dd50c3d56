namespace TelvoBex.Domain.Entities;

/// <summary>
/// Log of technical outages.
/// </summary>
public class TechnicalOutage
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Outage kind, "Internet" by default.</summary>
    public string Kind { get; set; } = "Internet";

    /// <summary>Reason of the outage.</summary>
    public string Reason { get; set; } = string.Empty;

    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    /// <summary>
    /// Unix seconds mirrors of StartedAt and EndedAt; null end means the outage is still open.
    /// </summary>
    public long StartedAtUnix { get; set; }
    public long? EndedAtUnix { get; set; }

    public long CouponNumberAtStart { get; set; }
    public long? CouponNumberAtEnd { get; set; }
    /// <summary>
    /// Coupons issued between the start and end numbers, while the outage lasted.
    /// </summary>
    public int CouponsIssuedDuring { get; set; }
}
