using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelvoBex.Features.Stock;

/// <summary>
/// Eén regel van de stuklijst van een artikel: "bij 1 eenheid <see cref="ArticleId"/>
/// hoort <see cref="QuantityMilli"/> van <see cref="ComponentArticleId"/>".
/// Sleutel (ArticleId, LineNo) laat meerdere regels per artikel toe; de index op
/// <see cref="ComponentArticleId"/> zoekt op component.
/// </summary>
public sealed class ArticleRecipeLine
{
    /// <summary>
    /// The article whose stock list this line belongs to; together with LineNo it forms the key.
    /// </summary>
    public Guid ArticleId { get; set; }
    public int LineNo { get; set; }
    public Guid ComponentArticleId { get; set; }
    /// <summary>
    /// In thousandths of a unit, e.g. 1500 means 1.5 of the component per unit of the article.
    /// </summary>
    public long QuantityMilli { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class ArticleRecipeLineConfiguration : IEntityTypeConfiguration<ArticleRecipeLine>
{
    public void Configure(EntityTypeBuilder<ArticleRecipeLine> e)
    {
        e.ToTable("ArticleRecipeLines");
        // The same key as PK_ArticleRecipeLines in the SQL of StockRecipesSchema; both have to
        // stay the same.
        e.HasKey(x => new { x.ArticleId, x.LineNo });
        e.HasIndex(x => x.ComponentArticleId);
    }
}

/// <summary>
/// Idempotente schema-uitbreiding voor de stuklijsttabel: raw SQL bij de app-start,
/// zodat een bestaande database ongewijzigd bruikbaar blijft.
/// </summary>
public static class StockRecipesSchema
{
    public static async Task EnsureAsync(Persistence.TelradorDbContext db, CancellationToken ct = default)
    {
        // IF NOT EXISTS makes repeated app starts harmless. An existing table with a different
        // layout is not changed, so column changes here are not applied to existing databases.
        await Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.ExecuteSqlRawAsync(db.Database,
            """
            CREATE TABLE IF NOT EXISTS "ArticleRecipeLines" (
                "ArticleId" TEXT NOT NULL,
                "LineNo" INTEGER NOT NULL,
                "ComponentArticleId" TEXT NOT NULL,
                "QuantityMilli" INTEGER NOT NULL,
                "UpdatedAt" TEXT NOT NULL,
                CONSTRAINT "PK_ArticleRecipeLines" PRIMARY KEY ("ArticleId", "LineNo")
            )
            """, ct);
        // The index name follows the EF convention for the index on ComponentArticleId in the
        // configuration.
        await Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.ExecuteSqlRawAsync(db.Database,
            """CREATE INDEX IF NOT EXISTS "IX_ArticleRecipeLines_ComponentArticleId" ON "ArticleRecipeLines" ("ComponentArticleId")""", ct);
    }
}
