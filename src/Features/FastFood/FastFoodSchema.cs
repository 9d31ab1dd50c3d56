/*
 * Creates the fast-food modifier tables (groups, options and the article-to-group link) and their
 * GroupId indexes with raw SQL instead of a migration. It then upgrades an existing
 * ModifierOptions table that was created without the Included column. Every statement is guarded
 * with IF NOT EXISTS, or checked before it runs, so calling EnsureAsync on each start is harmless.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Persistence;

namespace TelvoBex.Features.FastFood;

/// <summary>
/// Krijon tabelat e modifikuesve nëse mungojnë — me DDL të drejtpërdrejtë, pa migracion.
/// </summary>
public static class FastFoodSchema
{
    /// <summary>
    /// Runs the statements in Ddl in array order, then patches the column; each statement is a
    /// separate call, so a failure part-way leaves earlier tables already created.
    /// </summary>
    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        foreach (var sql in Ddl)
            await db.Database.ExecuteSqlRawAsync(sql, ct);

        // Bazat më të vjetra s'e kanë kolonën Included
        var optionCols = await db.Database.SqlQueryRaw<string>(
            "SELECT name AS \"Value\" FROM pragma_table_info('ModifierOptions')").ToListAsync(ct);
        // CREATE TABLE IF NOT EXISTS skips an existing table without adding new columns, so older
        // databases need this ALTER; the name is aliased to Value because SqlQueryRaw<string>
        // reads a column with that name.
        if (!optionCols.Contains("Included"))
            await db.Database.ExecuteSqlRawAsync(
                "ALTER TABLE ModifierOptions ADD COLUMN Included INTEGER NOT NULL DEFAULT 0", ct);
    }

    /// <summary>
    /// Each table precedes its index, because an index can only be created on an existing table.
    /// </summary>
    private static readonly string[] Ddl =
    [
        """
        CREATE TABLE IF NOT EXISTS "ModifierGroups" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_ModifierGroups" PRIMARY KEY,
            "Name" TEXT NOT NULL,
            "MinChoices" INTEGER NOT NULL,
            "MaxChoices" INTEGER NOT NULL,
            "SortOrder" INTEGER NOT NULL,
            "IsActive" INTEGER NOT NULL,
            "UpdatedAt" TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "ModifierOptions" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_ModifierOptions" PRIMARY KEY,
            "GroupId" TEXT NOT NULL,
            "Name" TEXT NOT NULL,
            "ArticleId" TEXT NULL,
            "SortOrder" INTEGER NOT NULL,
            "Included" INTEGER NOT NULL DEFAULT 0
        )
        """,
        """CREATE INDEX IF NOT EXISTS "IX_ModifierOptions_GroupId" ON "ModifierOptions" ("GroupId")""",
        """
        CREATE TABLE IF NOT EXISTS "ArticleModifierGroups" (
            "ArticleId" TEXT NOT NULL,
            "GroupId" TEXT NOT NULL,
            "SortOrder" INTEGER NOT NULL,
            CONSTRAINT "PK_ArticleModifierGroups" PRIMARY KEY ("ArticleId", "GroupId")
        )
        """,
        """CREATE INDEX IF NOT EXISTS "IX_ArticleModifierGroups_GroupId" ON "ArticleModifierGroups" ("GroupId")""",
    ];
}
