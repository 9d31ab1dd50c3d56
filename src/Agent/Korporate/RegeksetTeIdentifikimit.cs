using System.Text.RegularExpressions;

namespace TelvoBex.Agent.Korporate;

/// <summary>
/// Zbulon identifikuesit e subjektit — NUI-në dhe NRB-në.
/// </summary>
internal static partial class RegeksetTeIdentifikimit
{
    /// <summary>«NUI», «Nr. unik», «Numri unik identifikues», «NIB» ose «NRB».</summary>
    [GeneratedRegex(@"\b(N\.?\s?U\.?\s?I\.?|NUI|nr\.?\s*unik|numri\s+unik(\s+identifikues)?|NRB|NIB)\b", RegexOptions.IgnoreCase)]
    public static partial Regex MarkaEtiketimit();
}
