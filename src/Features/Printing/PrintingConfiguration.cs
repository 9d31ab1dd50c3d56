/*
 * Maps the three printing entities onto the tables PrintingSchema creates, naming each table and
 * setting string lengths and indexes in the EF model.
 */
#nullable enable
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelvoBex.Features.Printing;

/// <summary>EF mapping, separated so the entities read as plain classes.</summary>
public sealed class PrintingConfiguration :
    IEntityTypeConfiguration<PrintDestination>,
    IEntityTypeConfiguration<PrintRoute>,
    IEntityTypeConfiguration<PrintJob>
{
    public void Configure(EntityTypeBuilder<PrintDestination> e)
    {
        // Table names here must match the names in PrintingSchema's CREATE TABLE statements, or
        // queries target a table that does not exist.
        e.ToTable("PrintDestinations");
        // PrintingSchema declares these columns as plain TEXT, so the lengths are part of the EF
        // model only and not of the created tables.
        e.Property(x => x.Name).HasMaxLength(60);
        e.Property(x => x.Kind).HasMaxLength(16);
        e.Property(x => x.Host).HasMaxLength(253);
        e.Property(x => x.PrinterName).HasMaxLength(200);
        e.Property(x => x.LabelLanguage).HasMaxLength(8);
        e.Property(x => x.EmailTo).HasMaxLength(500);
    }

    public void Configure(EntityTypeBuilder<PrintRoute> e)
    {
        e.ToTable("PrintRoutes");
        e.Property(x => x.Purpose).HasMaxLength(16);
        e.Property(x => x.CategoryCode).HasMaxLength(16);
        // The index is not unique, so several routes for the same purpose and category can
        // coexist, and its column order also serves queries that filter on purpose alone.
        e.HasIndex(x => new { x.Purpose, x.CategoryCode });
    }

    public void Configure(EntityTypeBuilder<PrintJob> e)
    {
        e.ToTable("PrintJobs");
        e.Property(x => x.Purpose).HasMaxLength(16);
        e.Property(x => x.Title).HasMaxLength(200);
        e.Property(x => x.Status).HasMaxLength(12);
        e.Property(x => x.LastError).HasMaxLength(500);
        e.HasIndex(x => x.CreatedAt);
        e.HasIndex(x => x.Status);
    }
}
