using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TelvoBex.Domain.Entities;

namespace TelvoBex.Features.Catalog.Barcodes;

/// <summary>
/// Zëvendësim i plotë i EAN kodeve të artikullit.
/// </summary>
public sealed record SetArticleBarcodesRequest(IReadOnlyList<string> Barcodes);

/// <summary>
/// Një EAN që i përket tashmë një artikulli tjetër, <see cref="ArticleId"/>.
/// </summary>
public sealed class DuplicateBarcodeException : InvalidOperationException
{
    public DuplicateBarcodeException(string code, Guid articleId, string? articleName)
        : base($"Barkodi {code} i përket tashmë artikullit «{articleName}».")
    {
        Code = code;
        ArticleId = articleId;
        ArticleName = articleName;
    }

    /// <summary>
    /// The code that was already taken.
    /// </summary>
    public string Code { get; }
    /// <summary>
    /// The article that already holds the code, not the one being saved.
    /// </summary>
    public Guid ArticleId { get; }
    public string? ArticleName { get; }
}
