namespace TelvoBex.Application.Coupons;

/// <summary>
/// Coupon numbering scheme.
///
/// The responsible unit and POS are encoded in the coupon number:
///
/// <code>
///   couponId = (unitId*1000 + posId) * 10'000'000 + counter
/// </code>
///
/// i.e. the last 7 digits are the receipt's counter and the leading digits
/// are <c>unitId*1000 + posId</c>. The per-POS counter range holds at most
/// 9,999,999 receipts.
///
/// Pure functions only.
/// </summary>
public static class CouponNumbering
{
    /// <summary>Multiplier that places the unit in front of the 3-digit POS number.</summary>
    public const ulong PosSpan = 1_000UL;

    /// <summary>Counter range per POS: <c>0000001</c>–<c>9999999</c>.</summary>
    public const ulong CounterSpan = 10_000_000UL;

    /// <summary>The POS number is a 3-digit coordinate.</summary>
    public const ulong MaxPos = 999UL;

    /// <summary>Highest counter value.</summary>
    public const ulong MaxCounter = CounterSpan - 1; // 9,999,999

    /// <summary>
    /// Guard so a prefixed id (<c>(unit*1000+pos)*1e7+n</c>) can never exceed
    /// <c>ulong.MaxValue</c> (≈1.84e19): max is <c>(9.22e8*1000+999)*1e7+9999999</c> ≈ 9.22e18.
    /// </summary>
    public const ulong MaxUnit = 922_337_202UL;

    /// <summary>True when the coupon id uses the unit/POS-prefixed layout.</summary>
    public static bool IsPrefixed(ulong couponId) => couponId >= CounterSpan;

    /// <summary>True when <paramref name="unit"/>/<paramref name="pos"/> fit the prefixed layout.</summary>
    public static bool Supports(ulong unit, ulong pos)
        => unit is >= 1UL and <= MaxUnit && pos is >= 1UL and <= MaxPos;

    /// <summary>
    /// The POS span base: <c>(unit*1000 + pos) * 10'000'000</c>. Every coupon
    /// issued by one POS shares this base, <c>base + counter</c>.
    /// </summary>
    public static ulong Prefix(ulong unit, ulong pos)
    {
        if (!Supports(unit, pos))
            throw new ArgumentOutOfRangeException(nameof(pos),
                $"Unit {unit} / POS {pos} do not fit the coupon id layout (unit ≤ {MaxUnit}, POS 1–{MaxPos}).");

        // Supports caps unit and POS, so the largest result is about 9.22e18 and stays below
        // ulong.MaxValue. For example, unit 12 and POS 3 give 12003 * 10,000,000 =
        // 120,030,000,000.
        return checked(((unit * PosSpan) + pos) * CounterSpan);
    }

    /// <summary>
    /// Compose a coupon id: <c>Prefix(unit,pos) + counter</c>, where
    /// <c>counter</c> is the receipt's per-POS number (1–9,999,999).
    /// </summary>
    public static ulong Compose(ulong unit, ulong pos, ulong counter)
    {
        // Counter 0 is rejected because prefix + 0 is the bare base, which Next treats as "nothing
        // issued yet".
        if (counter is < 1UL or > MaxCounter)
            throw new ArgumentOutOfRangeException(nameof(counter), $"Counter must be 1–{MaxCounter}.");
        return Prefix(unit, pos) + counter;
    }

    /// <summary>
    /// Inverse of <see cref="Compose"/>. Splits a coupon id into
    /// <c>(unit, pos, counter)</c>. Valid only for ids <see cref="IsPrefixed"/>.
    /// </summary>
    public static (ulong Unit, ulong Pos, ulong CounterNumber) Decompose(ulong couponId)
    {
        // Example: 120,030,000,042 splits into counter 42 and 12003, which then splits into unit
        // 12 and POS 3. No range check is made here, so an id below CounterSpan yields unit 0 and
        // POS 0.
        var counter = couponId % CounterSpan;
        var posUnit = couponId / CounterSpan;
        return (posUnit / PosSpan, posUnit % PosSpan, counter);
    }

    /// <summary>
    /// The counter part of the coupon id, zero-padded to 10 digits so that
    /// numeric and textual order agree.
    /// </summary>
    public static string FormatChronological(ulong couponId) =>
        (couponId % CounterSpan).ToString("D10", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Next id for a POS given the ids it has already issued plus an
    /// optional resume hint.
    ///
    /// Only ids inside the POS's own span are considered; the result is
    /// greater than each of them and than the hint when it lies in the span.
    /// With nothing issued the first id is <c>prefix + 1</c>.
    /// </summary>
    public static ulong Next(ulong unit, ulong pos, System.Collections.Generic.IEnumerable<ulong> issued, ulong? resumeFrom)
    {
        var prefix = Prefix(unit, pos);

        // Starting at the base means an empty or unrelated issued list yields prefix + 1.
        var max = prefix;
        // Ids from other POS spans or in the unprefixed range are skipped, and duplicates do no
        // harm.
        foreach (var id in issued)
            if (id > prefix && id <= prefix + MaxCounter && id > max)
                max = id;

        // A hint below the current maximum never lowers it, so numbering never goes backwards. A
        // hint outside this span is ignored.
        if (resumeFrom is { } resume && resume > prefix && resume <= prefix + MaxCounter && resume > max)
            max = resume;

        var next = max + 1UL;
        // Once counter 9,999,999 is used, the next value would be this POS's base + 10,000,000,
        // which is the next POS's base. So this throws instead of spilling into that span.
        if (next > prefix + MaxCounter)
            throw new InvalidOperationException(
                $"Arka POS {pos} e njësisë {unit} i ka shfrytëzuar të gjithë {MaxCounter:N0} numrat e kuponëve. Nevojitet një POS id i ri nga DalroNix.");

        return next;
    }
}
