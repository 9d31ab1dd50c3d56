using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelvoBex.Features.Catalog.Barcodes;

/// <summary>
/// Secila EAN e një artikulli, në tabelë të veçantë, jo si kolonë te artikulli.
/// </summary>
[Table("ArticleBarcodes")]
public sealed class ArticleBarcode
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Kodi i këtij rreshti — çelësi i skanimit.</summary>
    [Required]
    [MaxLength(64)]
    public string Code { get; set; } = "";

    /// <summary>Artikulli të cilit i përket ky EAN.</summary>
    public Guid ArticleId { get; set; }

    public Guid BusinessId { get; set; }

    /// <summary>
    /// Set from the system clock, not ITelradorClock, when the object is created.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// <b>Unique (BusinessId, Code)</b>: një EAN është unik brenda një biznesi.
/// </summary>
public sealed class ArticleBarcodeConfiguration : IEntityTypeConfiguration<ArticleBarcode>
{
    public void Configure(EntityTypeBuilder<ArticleBarcode> e)
    {
        e.ToTable("ArticleBarcodes");
        e.Property(x => x.Code).HasMaxLength(64);

        // The same code may appear in different businesses; within one business a second insert of
        // a code fails at the database.
        e.HasIndex(x => new { x.BusinessId, x.Code }).IsUnique();
        // Indexed for looking up every code of an article.
        e.HasIndex(x => x.ArticleId);
    }
}
