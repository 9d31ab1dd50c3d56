/*
 * Maps the OCR settings row and the per-supplier line mappings to the same tables and unique index
 * that OcrSchema creates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelvoBex.Features.Ocr;

/// <summary>
/// Owns the OCR tables and maps the feature's own entities.
/// </summary>
public sealed class OcrConfiguration :
    IEntityTypeConfiguration<OcrSettings>,
    IEntityTypeConfiguration<OcrLineMapping>
{
    public void Configure(EntityTypeBuilder<OcrSettings> e)
    {
        e.ToTable("OcrSettings");
        e.HasKey(x => x.Id);
        // The key is never generated by the database, so the row keeps its model default of 1.
        e.Property(x => x.Id).ValueGeneratedNever();
        e.Property(x => x.ConsentBy).HasMaxLength(200);
    }

    public void Configure(EntityTypeBuilder<OcrLineMapping> e)
    {
        e.ToTable("OcrLineMappings");
        e.HasKey(x => x.Id);
        e.Property(x => x.Key).HasMaxLength(200);
        // Each supplier can hold only one mapping per line key.
        e.HasIndex(x => new { x.PartnerId, x.Key }).IsUnique();
    }
}
