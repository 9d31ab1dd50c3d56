/*
 * Queues an email of a coupon to one address. Status starts Pending with zero attempts, and
 * NextAttemptAt, ProcessedAt and LastError stay unset until a send is tried.
 */
using TelvoBex.Domain.Enums;

namespace TelvoBex.Domain.Entities;

public class EmailOutboxItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CouponId { get; set; }
    public Coupon Coupon { get; set; } = null!;
    public string To { get; set; } = "";
    public TransmitStatus Status { get; set; } = TransmitStatus.Pending;
    public int Attempts { get; set; }
    public DateTimeOffset? NextAttemptAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ProcessedAt { get; set; }
    public string? LastError { get; set; }
}
