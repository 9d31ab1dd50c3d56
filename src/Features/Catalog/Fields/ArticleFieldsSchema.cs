/*
 * Holds the creation statements for the four tables behind article fields (definitions, attribute
 * switches, per-article values and sync state) and runs them against a context. Each statement
 * uses CREATE TABLE IF NOT EXISTS, so EnsureAsync can run on every start, and an existing table is
 * left as it is, even if its columns differ.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Catalog.Fields;

/// <summary>
/// Tabelat e fushave të artikullit, të krijuara në mënyrë <i>idempotente</i>
/// (<c>CREATE TABLE IF NOT EXISTS</c>), që të aplikohen edhe te bazat ekzistuese.
/// </summary>
public static class ArticleFieldsSchema
{
    /// <summary>
    /// ArticleFieldValues has ArticleId as its primary key, giving one JSON row per article; ids
    /// and timestamps are kept in TEXT columns.
    /// </summary>
    internal static readonly string[] Create =
    [
        """
        CREATE TABLE IF NOT EXISTS "ArticleFieldDefinitions" (
            "Key" TEXT NOT NULL CONSTRAINT "PK_ArticleFieldDefinitions" PRIMARY KEY,
            "Label" TEXT NOT NULL,
            "LabelSr" TEXT NULL,
            "LabelEn" TEXT NULL,
            "Type" TEXT NOT NULL,
            "Unit" TEXT NULL,
            "Options" TEXT NULL,
            "Required" INTEGER NOT NULL,
            "Searchable" INTEGER NOT NULL,
            "SortOrder" INTEGER NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "ArticleAttributeSwitches" (
            "Key" TEXT NOT NULL CONSTRAINT "PK_ArticleAttributeSwitches" PRIMARY KEY
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "ArticleFieldValues" (
            "ArticleId" TEXT NOT NULL CONSTRAINT "PK_ArticleFieldValues" PRIMARY KEY,
            "ValuesJson" TEXT NOT NULL,
            "UpdatedAt" TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "ArticleFieldSyncState" (
            "Id" INTEGER NOT NULL CONSTRAINT "PK_ArticleFieldSyncState" PRIMARY KEY,
            "Version" TEXT NULL,
            "SyncedAt" TEXT NULL
        )
        """,
    ];

    /// <summary>
    /// Runs the statements one at a time in array order, each through ExecuteSqlRawAsync, with no
    /// transaction around them.
    /// </summary>
    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        foreach (string sql in Create)
            await db.Database.ExecuteSqlRawAsync(sql, ct);
    }
}
