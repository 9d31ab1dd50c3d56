/*
 * Maps sales invoices, their lines and per-year counters to three tables, setting string column
 * limits, indexes and keys. One class implements three IEntityTypeConfiguration interfaces, so
 * each Configure overload handles a single entity type. Invoices own their lines through the
 * InvoiceId foreign key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelvoBex.Features.SalesInvoices;

/// <summary>EF Core mapping for the sales-invoice family.</summary>
public sealed class SalesInvoiceConfiguration :
    IEntityTypeConfiguration<SalesInvoice>,
    IEntityTypeConfiguration<SalesInvoiceLine>,
    IEntityTypeConfiguration<SalesInvoiceCounter>
{
    public void Configure(EntityTypeBuilder<SalesInvoice> e)
    {
        e.ToTable("SalesInvoices");

        e.Property(x => x.Number).HasMaxLength(16);
        e.Property(x => x.Date).HasMaxLength(10);
        e.Property(x => x.DueDate).HasMaxLength(10);
        e.Property(x => x.Kind).HasMaxLength(16);
        e.Property(x => x.Status).HasMaxLength(16);

        e.Property(x => x.BuyerName).HasMaxLength(200);
        e.Property(x => x.BuyerKind).HasMaxLength(16);
        e.Property(x => x.BuyerNui).HasMaxLength(9);
        e.Property(x => x.BuyerFiscalNumber).HasMaxLength(9);
        e.Property(x => x.BuyerPersonalNumber).HasMaxLength(10);
        e.Property(x => x.BuyerVatNumber).HasMaxLength(32);
        e.Property(x => x.BuyerCountry).HasMaxLength(64);
        e.Property(x => x.BuyerForeignTaxId).HasMaxLength(64);
        e.Property(x => x.BuyerAddress).HasMaxLength(200);
        e.Property(x => x.BuyerCity).HasMaxLength(100);

        e.Property(x => x.SellerName).HasMaxLength(200);
        e.Property(x => x.SellerNui).HasMaxLength(16);
        e.Property(x => x.SellerVatNumber).HasMaxLength(32);
        e.Property(x => x.SellerAddress).HasMaxLength(200);
        e.Property(x => x.SellerCity).HasMaxLength(100);
        e.Property(x => x.SellerPhone).HasMaxLength(32);

        e.Property(x => x.Notes).HasMaxLength(500);
        e.Property(x => x.PaymentStatus).HasMaxLength(8);
        e.Property(x => x.PaidOn).HasMaxLength(10);
        e.Property(x => x.PaymentMethod).HasMaxLength(8);
        e.Property(x => x.CancelReason).HasMaxLength(300);
        e.Property(x => x.Language).HasMaxLength(2);

        // The unique index makes the database reject a second invoice with an existing Number on
        // save. The other indexes are non-unique and only speed up lookups by date, partner or
        // coupon.
        e.HasIndex(x => x.Number).IsUnique();
        e.HasIndex(x => x.Date);
        e.HasIndex(x => x.PartnerId);
        e.HasIndex(x => x.CoveredByCouponId);
        // WithOne() has no navigation argument, so a line has no property pointing back to its
        // invoice, only InvoiceId. Cascade delete removes every line when its invoice is deleted.
        e.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.InvoiceId)
            .OnDelete(DeleteBehavior.Cascade);
    }

    public void Configure(EntityTypeBuilder<SalesInvoiceLine> e)
    {
        e.ToTable("SalesInvoiceLines");
        e.Property(x => x.Description).HasMaxLength(200);
        e.Property(x => x.UnitCode).HasMaxLength(16);
        e.Property(x => x.VatLetter).HasMaxLength(2);
    }

    public void Configure(EntityTypeBuilder<SalesInvoiceCounter> e)
    {
        e.ToTable("SalesInvoiceCounters");
        // Year is the primary key, so there is one counter row per year. ValueGeneratedNever means
        // the application must set Year itself, and a second insert for the same year conflicts on
        // the key.
        e.HasKey(x => x.Year);
        e.Property(x => x.Year).ValueGeneratedNever();
    }
}
