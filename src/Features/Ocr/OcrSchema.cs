using Microsoft.EntityFrameworkCore;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Ocr;

/// <summary>
/// Creates the <c>OcrSettings</c> / <c>OcrLineMappings</c> tables on
/// databases that predate them: the feature owns its own
/// <c>CREATE TABLE IF NOT EXISTS</c> and runs it at host start.
/// </summary>
public static class OcrSchema
{
    /// <summary>
    /// Idempotent DDL for the feature's tables and index.
    /// </summary>
    private static readonly string[] Statements =
    [
        """
        CREATE TABLE IF NOT EXISTS "OcrLineMappings" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_OcrLineMappings" PRIMARY KEY,
            "PartnerId" TEXT NOT NULL,
            "Key" TEXT NOT NULL,
            "StockItemId" TEXT NOT NULL,
            "Uses" INTEGER NOT NULL,
            "UpdatedAt" TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "OcrSettings" (
            "Id" INTEGER NOT NULL CONSTRAINT "PK_OcrSettings" PRIMARY KEY,
            "ConsentAt" TEXT NULL,
            "ConsentOperatorId" TEXT NULL,
            "ConsentBy" TEXT NULL,
            "AiPaused" INTEGER NOT NULL DEFAULT 0
        )
        """,
        """
        CREATE UNIQUE INDEX IF NOT EXISTS "IX_OcrLineMappings_PartnerId_Key" ON "OcrLineMappings" ("PartnerId", "Key")
        """,
    ];

    /// <summary>
    /// Runs at host start and is safe to repeat: table and index creation are guarded, and the
    /// column add only happens when the column is missing.
    /// </summary>
    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        // `CREATE TABLE IF NOT EXISTS` alone cannot upgrade a database
        // that already HAS the table (the build that added AiPaused
        // runs on databases created by the one that did not).
        foreach (var sql in Statements)
            await db.Database.ExecuteSqlRawAsync(sql, ct);

        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT COUNT(*) FROM pragma_table_info('OcrSettings') WHERE name = 'AiPaused'";
        // A count of 0 means an older OcrSettings table without AiPaused; NOT NULL DEFAULT 0 lets
        // SQLite add it to existing rows as false.
        if (Convert.ToInt64(await cmd.ExecuteScalarAsync(ct)) == 0)
            await db.Database.ExecuteSqlRawAsync(
                "ALTER TABLE \"OcrSettings\" ADD COLUMN \"AiPaused\" INTEGER NOT NULL DEFAULT 0",
                ct);
    }
}
