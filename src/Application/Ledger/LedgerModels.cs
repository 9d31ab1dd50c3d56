namespace TelvoBex.Application.Ledger;

/// <summary>
/// Everything read from the ledger files: contexts, coupons in number order and the latest
/// transmit record per coupon number. Locked means no file could be opened with a key.
/// </summary>
public sealed record LedgerContents(
    IReadOnlyList<LedgerContext> Contexts,
    IReadOnlyList<LedgerCoupon> Coupons,
    IReadOnlyDictionary<ulong, LedgerTransmit> Transmits,
    bool Locked,
    bool Truncated)
{
    public static LedgerContents Empty { get; } =
        new([], [], new Dictionary<ulong, LedgerTransmit>(), false, false);

    /// <summary>The highest coupon number in the ledger, or null when it holds none.</summary>
    public ulong? LastCouponNumber => Coupons.Count == 0 ? null : Coupons.Max(c => c.CouponNumber);
}

/// <summary>Ledger state for dashboards.</summary>
public sealed record LedgerStatusDto(
    bool Enabled,
    string Path,
    bool Exists,
    int CouponCount,
    ulong? LastCouponNumber,
    bool Locked,
    bool SecondaryConfigured,
    string? SecondaryPath,
    bool SecondaryOk,
    DateTimeOffset? SecondaryFailedSince,
    string? LastError);

/// <summary>Fiscal policy for the ledger's second copy.</summary>
public static class LedgerRules
{
    /// <summary>
    /// A sale is refused only when a second copy is configured, it has been failing for longer
    /// than the offline grace, and coupons are still waiting for ATK (so the ledger is their only
    /// record outside the database).
    /// </summary>
    public static bool ShouldRefuse(
        bool hasSecondary,
        DateTimeOffset? secondaryFailedSince,
        bool couponsWaitingForAtk,
        DateTimeOffset now,
        double offlineGraceHours)
    {
        if (!hasSecondary || secondaryFailedSince is not { } since || !couponsWaitingForAtk)
            return false;
        return now - since > TimeSpan.FromHours(Math.Max(0, offlineGraceHours));
    }
}
