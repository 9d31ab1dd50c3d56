namespace TelvoBex.Application.Catalog;

using System.Text.RegularExpressions;

/// <summary>Normalises and validates article codes.</summary>
public static partial class ArticleCodes
{
    public const int MaxLength = 20;

    public static string? Normalize(string? raw)
    {
        // Invariant upper-casing, so the current culture cannot change how letters are mapped.
        var code = (raw ?? "").Trim().ToUpperInvariant();
        // Null, empty or whitespace-only input means there is no code and returns null instead of
        // throwing.
        if (code.Length == 0) return null;

        // The length is checked after trimming and upper-casing, so " b12 " passes as "B12".
        if (code.Length > MaxLength || !Pattern().IsMatch(code))
            throw new ArgumentException($"Kodi: 1–{MaxLength} shkronja, shifra, “-” ose “.”, pa hapësira (p.sh. 15, B12, KAFE-M).");

        return code;
    }

    // A letter or digit first, then letters, digits, '.' or '-'.
    [GeneratedRegex(@"^[\p{L}\p{N}][\p{L}\p{N}.\-]*$")]
    private static partial Regex Pattern();
}
