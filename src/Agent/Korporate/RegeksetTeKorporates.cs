using System.Text.RegularExpressions;

namespace TelvoBex.Agent.Korporate;

/// <summary>Zbulon emrin e plotë të subjektit juridik.</summary>
internal static partial class RegeksetTeKorporates
{
    /// <summary>Etiketa zyrtare e ARBK-së: «Emri i regjistruar», «Emri zyrtar» etj.</summary>
    [GeneratedRegex(
        @"(emri\s+i\s+regjistruar|emri\s+zyrtar|legal\s+name|emri\s+ligjor)\s*[:\-]?\s*(?<v>.+)$",
        RegexOptions.IgnoreCase)]
    public static partial Regex Etiketa();

    /// <summary>Formati i formave ligjore (SH.P.K., L.L.C., D.O.O., SH.A., N.T.P., N.P.SH.),
    /// i ndjekur nga një shenjë jo-fjale ose fundi i tekstit.</summary>
    [GeneratedRegex(
        @"\b(SH\.?\s?P\.?\s?K\.?|L\.?L\.?C\.?|D\.?O\.?O\.?|SH\.?A\.?|N\.?T\.?P\.?|N\.?P\.?SH\.?)(?=\W|$)",
        RegexOptions.IgnoreCase)]
    public static partial Regex ModeFormatit();
}
