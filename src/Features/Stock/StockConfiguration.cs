/*
 * Maps the stock entities to their tables through one class that implements
 * IEntityTypeConfiguration for all five types, with one Configure overload each. It sets column
 * lengths, the keys of the balance and coupon-post tables, and the lookup indexes on movements.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelvoBex.Features.Stock;

public sealed class StockConfiguration :
    IEntityTypeConfiguration<StockItem>,
    IEntityTypeConfiguration<StockMovement>,
    IEntityTypeConfiguration<StockBalance>,
    IEntityTypeConfiguration<StockCouponPost>,
    IEntityTypeConfiguration<StockState>
{
    public void Configure(EntityTypeBuilder<StockItem> e)
    {
        e.ToTable("StockItems");
        e.Property(x => x.Name).HasMaxLength(200);
        e.Property(x => x.UnitCode).HasMaxLength(16);
        e.HasIndex(x => x.ArticleId);
    }

    public void Configure(EntityTypeBuilder<StockMovement> e)
    {
        e.ToTable("StockMovements");
        e.Property(x => x.Type).HasMaxLength(24);
        // 9 characters is enough for both "Account" and "Synthetic".
        e.Property(x => x.CostBasis).HasMaxLength(9);
        e.Property(x => x.Reason).HasMaxLength(300);
        e.Property(x => x.PrevHash).HasMaxLength(64);
        e.Property(x => x.Hash).HasMaxLength(64);
        // This index is unique, so inserting two movements with the same Seq fails at the
        // database.
        e.HasIndex(x => x.Seq).IsUnique();
        e.HasIndex(x => x.StockItemId);
        e.HasIndex(x => x.CouponId);
        e.HasIndex(x => x.PurchaseInvoiceLineId);
    }

    public void Configure(EntityTypeBuilder<StockBalance> e)
    {
        e.ToTable("StockBalances");
        // Keyed on the item id, so each item has at most one balance row.
        e.HasKey(x => x.StockItemId);
    }

    public void Configure(EntityTypeBuilder<StockCouponPost> e)
    {
        e.ToTable("StockCouponPosts");
        e.HasKey(x => x.CouponId);
    }

    public void Configure(EntityTypeBuilder<StockState> e)
    {
        e.ToTable("StockState");
        // Id keeps the value set in code (1 by default) instead of a store-generated one.
        e.Property(x => x.Id).ValueGeneratedNever();
    }
}
