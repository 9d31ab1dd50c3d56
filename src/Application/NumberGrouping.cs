/*
 * Inserts comma thousands separators into a display string: only the first number is grouped,
 * unless the text contains an x with whitespace on both sides, as in "2 x 1500", where every
 * number is grouped, giving "2 x 1,500".
 */
using System.Text;
using System.Text.RegularExpressions;

namespace TelvoBex.Application;

public static partial class NumberGrouping
{
    public static string Group(string amount)
    {
        if (string.IsNullOrEmpty(amount))
            return amount ?? "";
        if (QtyTimesPrice().IsMatch(amount))
            return NumberPattern().Replace(amount, m => Format(m));
        return NumberPattern().Replace(amount, m => Format(m), 1);
    }

    private static string Format(Match m)
    {
        var intPart = m.Groups["int"].Value;
        if (intPart.Length < 4)
            return m.Value;
        var sb = new StringBuilder(intPart.Length + intPart.Length / 3 + m.Groups["rest"].Length);
        for (var i = 0; i < intPart.Length; i++)
        {
            // A comma goes before each digit whose remaining count is a multiple of three, so
            // "12345.67" gets one before index 2 and becomes "12,345.67".
            if (i > 0 && (intPart.Length - i) % 3 == 0)
                sb.Append(',');
            sb.Append(intPart[i]);
        }

        return sb.Append(m.Groups["rest"].Value).ToString();
    }

    [GeneratedRegex(@"(?<int>\d+)(?<rest>\.\d+)?")]
    private static partial Regex NumberPattern();

    [GeneratedRegex(@"\s[xX]\s")]
    private static partial Regex QtyTimesPrice();
}
