/*
 * Maps purchase invoices, their lines and their attachment to EF Core tables. It sets string
 * column lengths, lookup indexes and keys. EF calls the matching Configure overload for each
 * entity type when the model applies this configuration. Lines are a dependent collection of the
 * invoice, linked through InvoiceId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelvoBex.Features.Purchases;

/// <summary>შესყიდვის დოკუმენტების, ხაზებისა და თანდართული ფაილების EF სქემა.</summary>
public sealed class PurchaseConfiguration :
    IEntityTypeConfiguration<PurchaseInvoice>,
    IEntityTypeConfiguration<PurchaseInvoiceLine>,
    IEntityTypeConfiguration<PurchaseAttachment>
{
    public void Configure(EntityTypeBuilder<PurchaseInvoice> e)
    {
        e.ToTable("PurchaseInvoices");
        e.Property(x => x.Number).HasMaxLength(64);
        // Ten characters is exactly the yyyy-MM-dd text form, for example 2024-03-15.
        e.Property(x => x.Date).HasMaxLength(10);
        e.Property(x => x.Kind).HasMaxLength(16);
        e.Property(x => x.Document).HasMaxLength(16);
        e.Property(x => x.Status).HasMaxLength(16);
        e.Property(x => x.Notes).HasMaxLength(500);
        e.Property(x => x.CancelReason).HasMaxLength(300);
        // Not unique, so it only speeds up finding an invoice by partner and number; it enforces
        // nothing at the database level.
        e.HasIndex(x => new { x.PartnerId, x.Number });
        e.HasIndex(x => x.Date);

        // ხაზები ინვოისის ნაწილია და მასთან ერთად იშლება.
        e.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.InvoiceId)
            .OnDelete(DeleteBehavior.Cascade);
    }

    public void Configure(EntityTypeBuilder<PurchaseInvoiceLine> e)
    {
        e.ToTable("PurchaseInvoiceLines");
        e.Property(x => x.Description).HasMaxLength(200);
        // Eight characters covers every code in PurchaseVatRates, the longest being "exempt" at
        // six.
        e.Property(x => x.VatRate).HasMaxLength(8);
        e.Property(x => x.Purpose).HasMaxLength(16);
        e.Property(x => x.CostBasis).HasMaxLength(8);
        // სერია/ლოტის ნომერი და ვადის გასვლის თარიღი.
        e.Property(x => x.LotNo).HasMaxLength(60);
        e.Property(x => x.ExpiryDate).HasMaxLength(10);
        e.HasIndex(x => x.StockItemId);
    }

    public void Configure(EntityTypeBuilder<PurchaseAttachment> e)
    {
        e.ToTable("PurchaseAttachments");
        // Using the invoice id as the primary key allows at most one attachment row per invoice,
        // so saving a second file for the same invoice must update the row instead of inserting
        // one.
        e.HasKey(x => x.InvoiceId);
        e.Property(x => x.FileName).HasMaxLength(200);
        e.Property(x => x.ContentType).HasMaxLength(64);
    }
}
