namespace TelvoBex.Application.Outbox;

public interface IOutboxService
{
    /// <summary>
    /// Returns the current state of the ATK submission queue.
    /// </summary>
    Task<OutboxStatusDto> GetStatusAsync(CancellationToken ct = default);

    /// <summary>Drain IssuedLocal/RequiresRepair+Prepared; network failure ⇒ bump attempts, persist nextRetryHint.</summary>
    Task<OutboxFlushResultDto> FlushAsync(CancellationToken ct = default);

    /// <summary>Ledger authoritative / outbox-only rebuild (boot).</summary>
    Task RepairQueueAsync(CancellationToken ct = default);

    /// <summary>Re-queue a single local coupon for ATK retry (not Canceled/ReturnCoupon).</summary>
    Task<OutboxFlushItemDto> RequeueAsync(Guid couponId, Guid? operatorId, CancellationToken ct = default);
}
