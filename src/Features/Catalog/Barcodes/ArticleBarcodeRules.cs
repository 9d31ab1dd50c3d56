using System.Linq;

namespace TelvoBex.Features.Catalog.Barcodes;

/// <summary>Rregullat e barkodit të artikullit.</summary>
public static class ArticleBarcodeRules
{
    /// <summary>Gjatësia më e madhe e një barkodi.</summary>
    public const int MaxLength = 64;

    /// <summary>Numri më i madh i barkodeve shtesë për një artikull.</summary>
    public const int MaxPerArticle = 20;

    /// <remarks>
    /// Lejohen vetëm <see cref="char.IsAsciiLetterOrDigit"/> + { - . _ / + }, deri në
    /// <see cref="MaxLength"/> shenja.
    /// </remarks>
    public static bool IsValid(string code) =>
        code.Length is > 0 and <= MaxLength
        && code.All(c => char.IsAsciiLetterOrDigit(c)
                         || c is '-' or '.' or '_' or '/' or '+');
}
