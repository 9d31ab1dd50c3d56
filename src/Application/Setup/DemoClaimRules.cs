/*
 * Checks whether a requested demo POS number is allowed, turns it into an operator code, and
 * recognizes ATK error text saying a POS number is already taken.
 */
using System.Globalization;

namespace TelvoBex.Application.Setup;

/// <summary>Range + ATK PosID already-used detection (fast /demo path).</summary>
public static class DemoClaimRules
{
    public const ulong MinPosId = 0;
    public const ulong MaxPosId = 999;

    /// <summary>
    /// A ulong is never negative, so the lower bound always holds; only values above 999 fail.
    /// </summary>
    public static bool IsInRange(ulong posId) => posId is >= MinPosId and <= MaxPosId;

    /// <summary>
    /// Invariant culture keeps the code as plain digits, e.g. 42 becomes "42".
    /// </summary>
    public static string OperatorCode(ulong posId) =>
        posId.ToString(CultureInfo.InvariantCulture);

    public static bool IsTakenAtkError(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;
        // Lowercasing once lets every ordinal Contains check below match regardless of case.
        var s = message.ToLowerInvariant();
        var mentionsPos = s.Contains("pos", StringComparison.Ordinal);
        var saysTaken = s.Contains("already", StringComparison.Ordinal) ||
                        s.Contains("duplicate", StringComparison.Ordinal) ||
                        s.Contains("in use", StringComparison.Ordinal) ||
                        s.Contains("taken", StringComparison.Ordinal);
        // Both parts must appear: "PosId already exists" matches, while "Operator already exists"
        // does not, because it never mentions pos.
        return mentionsPos && saysTaken;
    }
}
