/*
 * Maps the three pharmacy entities to EF Core tables whose names, lengths, indexes and cascade
 * match the raw SQL in PharmacySchema. A prescription owns its lines: deleting it deletes them,
 * and the unique CouponId index allows at most one prescription per coupon.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelvoBex.Features.Pharmacy;

public sealed class PharmacyConfiguration : IEntityTypeConfiguration<PharmacyArticle>, IEntityTypeConfiguration<Prescription>, IEntityTypeConfiguration<PrescriptionLine>
{
    public void Configure(EntityTypeBuilder<PharmacyArticle> e)
    {
        e.ToTable("PharmacyArticles");
        // The key is ArticleId rather than a conventional Id property.
        e.HasKey(x => x.ArticleId);
    }

    public void Configure(EntityTypeBuilder<Prescription> e)
    {
        e.ToTable("Prescriptions");
        e.Property(x => x.Number).HasMaxLength(60);
        e.Property(x => x.Doctor).HasMaxLength(120);
        // Unique, so saving a second prescription for the same coupon fails at the database.
        e.HasIndex(x => x.CouponId).IsUnique();
        e.HasIndex(x => x.IssuedAt);
        // Lines have no navigation back to the prescription, so WithOne takes no argument and only
        // the PrescriptionId foreign key links them.
        e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.PrescriptionId).OnDelete(DeleteBehavior.Cascade);
    }

    public void Configure(EntityTypeBuilder<PrescriptionLine> e)
    {
        e.ToTable("PrescriptionLines");
        e.Property(x => x.Name).HasMaxLength(200);
        e.Property(x => x.UnitCode).HasMaxLength(16);
    }
}
