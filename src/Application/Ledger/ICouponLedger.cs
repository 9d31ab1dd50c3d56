using TelvoBex.Domain.Entities;

namespace TelvoBex.Application.Ledger;

/// <summary>
/// True/best-effort append ⇔ durable disk write (§A double-entry & chain). Disabled ⇔ NOOP +
/// recoverable diskOpaqueReason; never break POS.
/// </summary>
public interface ICouponLedger
{
    /// <summary>
    /// When false, appends do nothing and the point of sale keeps working.
    /// </summary>
    bool Enabled { get; }

    /// <summary>
    /// Appends the issued coupon and an optional audit payload to the ledger.
    /// </summary>
    LedgerWriteResult AppendCoupon(Coupon coupon, string? auditPayload);

    /// <summary>
    /// Records the transmission of a coupon that was already appended.
    /// </summary>
    LedgerWriteResult AppendTransmit(Coupon coupon);

    /// <summary>Full enumerate for recovery UI (latest-valid chain rule). No POS dependency at call site beyond DI.</summary>
    LedgerContents ReadAll();

    /// <summary>For dashboards: anchors, count, scanErrors.</summary>
    LedgerStatusDto Status();

    /// <summary>Export/backup copy of the effective primary (see <see cref="LedgerPaths.PrimaryFilePath" />). Null when absent.</summary>
    byte[]? ReadPrimaryBytes();

    /// <summary>Replace the primary with uploaded payload after chain validation (preflight before write).</summary>
    int ImportPrimary(byte[] uploaded, string recoveryKey);

    /// <summary>
    /// True ⇔ writes are possible or not demanded — only throws when 'required' (כשל רישום אמור לחסום מכירה)
    /// and the ledger is down. Best-effort ledger (mirrorless via config) never throws. The primary lives
    /// in machine-local app-data: its loss is the detected-fallback path (in-memory, warned) — silently
    /// appending a fresh chain would hide exactly the record the fallback exists to protect.
    /// </summary>
    void EnsureCanIssue(bool couponsWaitingForAtk);
}
