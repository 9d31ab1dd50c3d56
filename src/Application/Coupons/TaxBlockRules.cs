/*
 * Validates and normalizes a tax block's code, coupon number and issue time. Bad input throws
 * ArgumentException, and good input returns the normalized value. The issue time is read as
 * wall-clock time in a named zone and then checked against now.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TelvoBex.Application.Coupons;

/// <summary>POS + FS 505/2024 tax-on-receipt table rules.</summary>
public static class TaxBlockRules
{
    public const int MinCouponNo = 1;
    public const int MaxCodeLength = 64;
    public const int FutureSkewSeconds = 120;

    /// <summary>
    /// The first and last characters must be letters or digits, and the 1–62 characters between
    /// them may also be dot, hyphen or underscore, so "A-B" matches and "-AB" does not.
    /// </summary>
    private static readonly Regex CodePattern = new(
        @"^[A-Za-z0-9][A-Za-z0-9._-]{1,62}[A-Za-z0-9]$",
        RegexOptions.Compiled);

    /// <summary>
    /// Trim, uppercase, and accept letters and digits, with `.` `-` `_` as separators
    /// inside the code.
    /// </summary>
    public static string NormalizeCode(string? raw)
    {
        var value = (raw ?? "").Trim().ToUpperInvariant();
        if (value.Length is < 3 or > MaxCodeLength)
            throw new ArgumentException("Tax block code must be 3–64 characters.");
        if (!CodePattern.IsMatch(value))
            throw new ArgumentException("Tax block code must be alphanumeric (hyphen/dot/underscore allowed).");
        return value;
    }

    /// <summary>Accepts 1..n (n from TELRADOR / fiscal_blocks.coupon_no); 0 or negative is invalid.</summary>
    public static int NormalizeCouponNo(int couponNo)
    {
        if (couponNo < MinCouponNo)
            throw new ArgumentException("Tax block coupon number must be 1 or greater.");
        return couponNo;
    }

    /// <summary>
    /// ATK @3 "Izdan": bare <c>yyyy-MM-dd</c> is paper date + wall clock (@3 @9 @13
    /// Datum and Vreme + both TZ%). Midnight when <paramref name="bareDateTimeOfDay"/> is null.
    /// </summary>
    public static DateTimeOffset ParseIssuedAtLocal(
        string? issuedAtLocal,
        string timeZoneId,
        TimeSpan? bareDateTimeOfDay = null)
    {
        var value = (issuedAtLocal ?? "").Trim();
        if (!DateTime.TryParseExact(
                value,
                ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsed))
        {
            throw new ArgumentException("IssuedAtLocal must be yyyy-MM-dd (the date on the paper coupon).");
        }

        // The time of day only fills in a bare date and is cut to whole seconds, so 14:05:30.750
        // becomes 14:05:30.
        if (value.Length == "yyyy-MM-dd".Length && bareDateTimeOfDay is { } timeOfDay)
            parsed = parsed.Date + TimeSpan.FromSeconds(Math.Floor(timeOfDay.TotalSeconds));

        var zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        var unspecified = DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified);
        // With an Unspecified kind, the offset is looked up for that wall-clock time in the zone,
        // so summer and winter dates get different offsets.
        var offset = zone.GetUtcOffset(unspecified);
        return new DateTimeOffset(unspecified, offset);
    }

    public static void EnsureIssuedAtAllowed(DateTimeOffset issuedAt, DateTimeOffset now)
    {
        // Up to 120 seconds ahead is tolerated: with now at 10:00:00, 10:02:00 passes and 10:02:01
        // throws.
        if (issuedAt > now.AddSeconds(FutureSkewSeconds))
            throw new ArgumentException("IssuedAt must not be in the future.");
    }
}
