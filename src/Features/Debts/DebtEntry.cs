using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Debts;

/// <summary>
/// One row of the debt ledger: a sale on account (+), or a payment, return, cancellation or
/// reversal (−). The balance is the sum of a customer's rows.
/// </summary>
public sealed class DebtEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PartnerId { get; set; }

    /// <summary>One of <see cref="DebtKinds"/>.</summary>
    public string Kind { get; set; } = DebtKinds.Sale;

    /// <summary>Cents: positive raises the debt, negative lowers it.</summary>
    public long AmountMinor { get; set; }

    /// <summary>The entry this one offsets (the sale of a cancel/return, the payment of a reversal).</summary>
    public Guid? ReversesId { get; set; }
    public Guid? CouponId { get; set; }
    public string? CouponNumber { get; set; }

    /// <summary>For payments: one of <see cref="DebtPaymentMethods.All"/>.</summary>
    public string? Method { get; set; }
    public string? Note { get; set; }
    public DateTimeOffset OccurredAt { get; set; }
    public Guid? OperatorId { get; set; }
}

/// <summary>A customer's permission to buy on account, with its limit and due period.</summary>
public sealed class CustomerCredit
{
    public Guid PartnerId { get; set; }
    public bool Allowed { get; set; }
    public long? LimitMinor { get; set; }
    public int? DueDays { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>Si paguan klientët borxhin: para në dorë, kartë ose bankë.</summary>
public static class DebtPaymentMethods
{
    public const string Cash = "cash";
    public const string Card = "card";
    public const string Bank = "bank";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal) { Cash, Card, Bank };
}

public sealed class DebtConfiguration : IEntityTypeConfiguration<DebtEntry>, IEntityTypeConfiguration<CustomerCredit>
{
    public void Configure(EntityTypeBuilder<DebtEntry> e)
    {
        e.ToTable("DebtEntries");
        e.Property(x => x.Kind).HasMaxLength(16);
        e.Property(x => x.CouponNumber).HasMaxLength(32);
        e.Property(x => x.Method).HasMaxLength(16);
        e.Property(x => x.Note).HasMaxLength(300);
        e.HasIndex(x => x.PartnerId);
        e.HasIndex(x => x.CouponId);
        e.HasIndex(x => x.ReversesId);
    }

    public void Configure(EntityTypeBuilder<CustomerCredit> e)
    {
        e.ToTable("CustomerCredits");
        e.HasKey(x => x.PartnerId);
        e.Property(x => x.PartnerId).ValueGeneratedNever();
    }
}

/// <summary>Krijon tabelat e borxheve kur mungojnë (IF NOT EXISTS: pa dëm në çdo nisje).</summary>
public static class DebtsSchema
{
    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        await db.Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS "DebtEntries" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_DebtEntries" PRIMARY KEY,
                "PartnerId" TEXT NOT NULL,
                "Kind" TEXT NOT NULL,
                "AmountMinor" INTEGER NOT NULL,
                "ReversesId" TEXT NULL,
                "CouponId" TEXT NULL,
                "CouponNumber" TEXT NULL,
                "Method" TEXT NULL,
                "Note" TEXT NULL,
                "OccurredAt" TEXT NOT NULL,
                "OperatorId" TEXT NULL
            )
            """, ct);
        await db.Database.ExecuteSqlRawAsync("""CREATE INDEX IF NOT EXISTS "IX_DebtEntries_PartnerId" ON "DebtEntries" ("PartnerId")""", ct);
        await db.Database.ExecuteSqlRawAsync("""CREATE INDEX IF NOT EXISTS "IX_DebtEntries_CouponId" ON "DebtEntries" ("CouponId")""", ct);
        await db.Database.ExecuteSqlRawAsync("""CREATE INDEX IF NOT EXISTS "IX_DebtEntries_ReversesId" ON "DebtEntries" ("ReversesId")""", ct);
        await db.Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS "CustomerCredits" (
                "PartnerId" TEXT NOT NULL CONSTRAINT "PK_CustomerCredits" PRIMARY KEY,
                "Allowed" INTEGER NOT NULL,
                "LimitMinor" INTEGER NULL,
                "DueDays" INTEGER NULL,
                "UpdatedAt" TEXT NOT NULL
            )
            """, ct);
    }
}
