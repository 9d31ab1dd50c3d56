using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Market;

/// <summary>
/// Tabelat krijohen me SQL idempotente te <see cref="MarketSchema.EnsureAsync"/>, pa migrim.
/// </summary>
public sealed class MarketSettings
{
    /// <summary>
    /// Id defaults to 1 and is never generated, so the settings live in a single known row.
    /// </summary>
    public int Id { get; set; } = 1;
    public string? ScaleFormatsJson { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
}

/// <summary>
/// Keyed by ArticleId, so the table holds at most one print record per article, and a later print
/// must update that row rather than add one.
/// </summary>
public sealed class ShelfLabelPrint
{
    public Guid ArticleId { get; set; }
    public long PriceMinor { get; set; }
    public long? WasPriceMinor { get; set; }
    public DateTimeOffset PrintedAt { get; set; }
    public Guid? OperatorId { get; set; }
}

public sealed class MarketConfiguration
    : IEntityTypeConfiguration<MarketSettings>, IEntityTypeConfiguration<ShelfLabelPrint>
{
    public void Configure(EntityTypeBuilder<ShelfLabelPrint> e)
    {
        e.ToTable("ShelfLabelPrints");
        e.HasKey(x => x.ArticleId);
        // The key is the article's own id, so EF must store it as given and never generate one.
        e.Property(x => x.ArticleId).ValueGeneratedNever();
    }

    public void Configure(EntityTypeBuilder<MarketSettings> e)
    {
        e.ToTable("MarketSettings");
        // The key is set by the Id default of 1, since value generation is turned off on the next
        // line.
        e.HasKey(x => x.Id);
        e.Property(x => x.Id).ValueGeneratedNever();
    }
}

public static class MarketSchema
{
    internal const string CreateSettings = """
        CREATE TABLE IF NOT EXISTS "MarketSettings" (
            "Id" INTEGER NOT NULL CONSTRAINT "PK_MarketSettings" PRIMARY KEY,
            "ScaleFormatsJson" TEXT NULL,
            "UpdatedAt" TEXT NULL
        )
        """;

    // Etiketat e rafit: kur janë printuar dhe me çfarë çmimi.
    internal const string CreateShelfLabelPrints = """
        CREATE TABLE IF NOT EXISTS "ShelfLabelPrints" (
            "ArticleId" TEXT NOT NULL CONSTRAINT "PK_ShelfLabelPrints" PRIMARY KEY,
            "PriceMinor" INTEGER NOT NULL,
            "WasPriceMinor" INTEGER NULL,
            "PrintedAt" TEXT NOT NULL,
            "OperatorId" TEXT NULL
        )
        """;

    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        // Price-change tables are created first, because the late-column loop at the end queries
        // PriceChangeBatches and needs it to exist.
        foreach (var create in CreatePriceChanges)
            await db.Database.ExecuteSqlRawAsync(create, ct);
        await db.Database.ExecuteSqlRawAsync(CreateSettings, ct);
        await db.Database.ExecuteSqlRawAsync(CreateShelfLabelPrints, ct);
        await db.Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS "MarketArticleInfo" (
                "ArticleId" TEXT NOT NULL CONSTRAINT "PK_MarketArticleInfo" PRIMARY KEY,
                "NetQuantityMilli" INTEGER NULL,
                "NetUnit" TEXT NULL,
                "Brand" TEXT NULL,
                "UpdatedAt" TEXT NOT NULL
            )
            """, ct);

        // SQLite's ALTER TABLE ADD COLUMN has no IF NOT EXISTS, so each column is checked first.
        // On a fresh database the CREATE already includes all four columns, the count is 1, and no
        // ALTER runs. On an older table missing them, the count is 0 and the column is added.
        foreach (var (column, alter) in LateColumns)
        {
            // EF Core's SqlQuery for a scalar type reads a column named "Value", hence the alias;
            // the interpolated column name is sent as a parameter, not spliced into the SQL.
            var present = await db.Database
                .SqlQuery<int>($"""SELECT COUNT(*) AS "Value" FROM pragma_table_info('PriceChangeBatches') WHERE name = {column}""")
                .SingleAsync(ct);
            if (present == 0)
                await db.Database.ExecuteSqlRawAsync(alter, ct);
        }
    }

    /// <summary>
    /// Kept as an array so EnsureAsync runs the batch table, the line table and the BatchId index
    /// as separate statements, one ExecuteSqlRawAsync call each.
    /// </summary>
    internal static readonly string[] CreatePriceChanges =
    [
        """
        CREATE TABLE IF NOT EXISTS "PriceChangeBatches" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_PriceChangeBatches" PRIMARY KEY,
            "At" TEXT NOT NULL,
            "OperatorId" TEXT NULL,
            "Rule" TEXT NOT NULL,
            "Count" INTEGER NOT NULL,
            "UndoneAt" TEXT NULL,
            "UndoneBy" TEXT NULL,
            "PlannedFor" TEXT NULL,
            "AppliedAt" TEXT NULL,
            "CancelledAt" TEXT NULL,
            "CancelledBy" TEXT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "PriceChangeLines" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_PriceChangeLines" PRIMARY KEY,
            "BatchId" TEXT NOT NULL,
            "ArticleId" TEXT NOT NULL,
            "OldPriceMinor" INTEGER NOT NULL,
            "NewPriceMinor" INTEGER NOT NULL
        )
        """,
        """CREATE INDEX IF NOT EXISTS "IX_PriceChangeLines_BatchId" ON "PriceChangeLines" ("BatchId")""",
    ];

    // Kolonat e vonshme (idempotente): ndryshimi i çmimeve me datë;
    // anulimi i ndryshimit të planifikuar.
    private static readonly (string Column, string Alter)[] LateColumns =
    [
        ("PlannedFor", "ALTER TABLE \"PriceChangeBatches\" ADD COLUMN \"PlannedFor\" TEXT NULL"),
        ("AppliedAt", "ALTER TABLE \"PriceChangeBatches\" ADD COLUMN \"AppliedAt\" TEXT NULL"),
        ("CancelledAt", "ALTER TABLE \"PriceChangeBatches\" ADD COLUMN \"CancelledAt\" TEXT NULL"),
        ("CancelledBy", "ALTER TABLE \"PriceChangeBatches\" ADD COLUMN \"CancelledBy\" TEXT NULL"),
    ];
}
