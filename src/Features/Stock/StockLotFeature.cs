/*
 * Stores expiry lots for stock items: each lot keeps its remaining quantity in milli-units and an
 * optional lot number and expiry date, and each lot move records how much was taken from a lot,
 * optionally tied to a stock movement. Entity Framework maps both types to their tables, and a
 * startup routine creates those same tables and indexes with IF NOT EXISTS so existing installs
 * get them without a migration.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage;
using TelvoBex.Domain.Entities;
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Stock;

/// <summary>
/// Një partidhe e një artikulli me skadencë: sasia e mbetur dhe data e skadimit të saj.
/// </summary>
public sealed class StockLot
{
    /// <summary>
    /// A new lot gets its key when it is constructed, before it is saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BusinessId { get; set; }
    public Guid StockItemId { get; set; }
    public string? LotNo { get; set; }
    /// <summary>
    /// The expiry date is kept as text of at most 10 characters, so sorting or filtering on it
    /// compares strings.
    /// </summary>
    public string? ExpiryDate { get; set; }

    /// <summary>Sasia e mbetur, në milinjësi.</summary>
    public long QuantityMilli { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// Sa u mor nga një lot dhe me cilën lëvizje të stokut.
/// </summary>
public sealed class StockLotMove
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Neither the mapping nor the SQL declares a foreign key, so the database does not check that
    /// this lot exists.
    /// </summary>
    public Guid LotId { get; set; }

    /// <summary>Lëvizja e stokut së cilës i përket kjo pjesë.</summary>
    public Guid? MovementId { get; set; }
    public long QuantityMilli { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>
/// One class configures both entities, with one Configure overload for each type.
/// </summary>
public sealed class StockLotConfiguration : IEntityTypeConfiguration<StockLot>, IEntityTypeConfiguration<StockLotMove>
{
    public void Configure(EntityTypeBuilder<StockLot> e)
    {
        e.ToTable("StockLots");
        e.Property(x => x.LotNo).HasMaxLength(60);
        e.Property(x => x.ExpiryDate).HasMaxLength(10);
        // These indexes match the ones StockLotsSchema creates, so the model and the created
        // schema agree.
        e.HasIndex(x => x.StockItemId);
        e.HasIndex(x => x.ExpiryDate);
    }

    public void Configure(EntityTypeBuilder<StockLotMove> e)
    {
        e.ToTable("StockLotMoves");
        e.HasIndex(x => x.MovementId);
        e.HasIndex(x => x.LotId);
    }
}

/// <summary>
/// Skema e loteve të skadencës, si te <see cref="StockLinksSchema"/>: me <c>IF NOT EXISTS</c>, në çdo nisje.
/// </summary>
public static class StockLotsSchema
{
    /// <summary>
    /// Each statement uses IF NOT EXISTS, so running them again on every start leaves existing
    /// tables and rows untouched.
    /// </summary>
    private static readonly string[] Statements =
    [
        """
        CREATE TABLE IF NOT EXISTS "StockLotMoves" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_StockLotMoves" PRIMARY KEY,
            "LotId" TEXT NOT NULL,
            "MovementId" TEXT NULL,
            "QuantityMilli" INTEGER NOT NULL,
            "CreatedAt" TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "StockLots" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_StockLots" PRIMARY KEY,
            "BusinessId" TEXT NOT NULL,
            "StockItemId" TEXT NOT NULL,
            "LotNo" TEXT NULL,
            "ExpiryDate" TEXT NULL,
            "QuantityMilli" INTEGER NOT NULL,
            "CreatedAt" TEXT NOT NULL,
            "UpdatedAt" TEXT NOT NULL
        )
        """,
        """CREATE INDEX IF NOT EXISTS "IX_StockLotMoves_LotId" ON "StockLotMoves" ("LotId")""",
        """CREATE INDEX IF NOT EXISTS "IX_StockLotMoves_MovementId" ON "StockLotMoves" ("MovementId")""",
        """CREATE INDEX IF NOT EXISTS "IX_StockLots_ExpiryDate" ON "StockLots" ("ExpiryDate")""",
        """CREATE INDEX IF NOT EXISTS "IX_StockLots_StockItemId" ON "StockLots" ("StockItemId")"""
    ];

    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        // The statements run one at a time, in array order, and each is awaited; if one fails, the
        // later ones do not run.
        foreach (var sql in Statements) await db.Database.ExecuteSqlRawAsync(sql, ct);
    }
}
