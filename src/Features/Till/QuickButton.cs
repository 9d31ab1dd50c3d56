using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelvoBex.Features.Till;

/// <summary>
/// Till keypad quick button: one article shown at a given position.
/// </summary>
public sealed class QuickButton
{
    /// <summary>
    /// Ids are generated on the client side, matching the TEXT primary key in the schema script.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid ArticleId { get; set; }

    public int Position { get; set; }
}

/// <summary>
/// Additive mapping: the table is created by <see cref="QuickButtonSchema"/>'s idempotent script,
/// so no migration is needed.
/// </summary>
public sealed class QuickButtonConfiguration : IEntityTypeConfiguration<QuickButton>
{
    public void Configure(EntityTypeBuilder<QuickButton> e)
    {
        e.ToTable("QuickButtons");
        e.HasKey(x => x.Id);
        // The unique index means an article can appear on at most one button; a duplicate insert
        // fails. Position is not unique.
        e.HasIndex(x => x.ArticleId).IsUnique();
    }
}

/// <summary>
/// The script must stay in step with QuickButtonConfiguration: table, column and index names must
/// match exactly.
/// </summary>
public static class QuickButtonSchema
{
    // Idempotent, so existing databases pick the table up without overwriting their data.
    private static readonly string[] Statements =
    [
        "CREATE TABLE IF NOT EXISTS \"QuickButtons\" (\n    \"Id\" TEXT NOT NULL CONSTRAINT \"PK_QuickButtons\" PRIMARY KEY,\n    \"ArticleId\" TEXT NOT NULL,\n    \"Position\" INTEGER NOT NULL\n)",
        "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_QuickButtons_ArticleId\" ON \"QuickButtons\" (\"ArticleId\")"
    ];

    /// <summary>
    /// Safe to run on every startup. The statements run in order, because the index needs the table
    /// to exist.
    /// </summary>
    public static async Task EnsureAsync(Persistence.TelradorDbContext db, CancellationToken ct = default)
    {
        foreach (var sql in Statements)
            await db.Database.ExecuteSqlRawAsync(sql, ct);
    }
}
