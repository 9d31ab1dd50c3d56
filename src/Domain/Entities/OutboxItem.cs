/*
 * Queues a coupon for transmission, with retry state separate from the coupon's own fields. It
 * starts Pending with zero attempts and no next attempt time.
 */
using TelvoBex.Domain.Enums;

namespace TelvoBex.Domain.Entities;

/// <summary>Queued coupon transmission.</summary>
public class OutboxItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CouponId { get; set; }
    public Coupon Coupon { get; set; } = null!;
    public TransmitStatus Status { get; set; } = TransmitStatus.Pending;
    public int Attempts { get; set; }
    public DateTimeOffset? NextAttemptAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ProcessedAt { get; set; }
    public string? LastError { get; set; }
}
