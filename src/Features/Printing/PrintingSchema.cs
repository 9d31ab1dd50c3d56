/*
 * Builds the printing tables and indexes with raw SQL. EnsureAsync runs each statement in array
 * order against the given context's database. Every statement uses IF NOT EXISTS, so repeated
 * calls leave an existing schema as it is. Column types follow SQLite storage: ids and timestamps
 * are TEXT, and booleans and numbers are INTEGER.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Printing;

/// <summary>Creates the printing tables idempotently.</summary>
public static class PrintingSchema
{
    /// <summary>
    /// Tables come before the indexes that reference them. Because IF NOT EXISTS skips a table that
    /// already exists, adding a column here does not change that table.
    /// </summary>
    private static readonly string[] Statements =
    [
        """
        CREATE TABLE IF NOT EXISTS "PrintDestinations" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_PrintDestinations" PRIMARY KEY,
            "Name" TEXT NOT NULL,
            "Kind" TEXT NOT NULL,
            "Host" TEXT NULL,
            "Port" INTEGER NULL,
            "PrinterName" TEXT NULL,
            "PaperWidthMm" INTEGER NOT NULL,
            "LabelLanguage" TEXT NULL,
            "LabelWidthMm" INTEGER NULL,
            "LabelHeightMm" INTEGER NULL,
            "Dpi" INTEGER NULL,
            "EmailTo" TEXT NULL,
            "Copies" INTEGER NOT NULL,
            "IsActive" INTEGER NOT NULL,
            "CreatedAt" TEXT NOT NULL,
            "UpdatedAt" TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "PrintJobs" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_PrintJobs" PRIMARY KEY,
            "DestinationId" TEXT NOT NULL,
            "Purpose" TEXT NOT NULL,
            "Title" TEXT NOT NULL,
            "Document" TEXT NOT NULL,
            "Status" TEXT NOT NULL,
            "Attempts" INTEGER NOT NULL,
            "LastError" TEXT NULL,
            "CreatedAt" TEXT NOT NULL,
            "PrintedAt" TEXT NULL,
            "OperatorId" TEXT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "PrintRoutes" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_PrintRoutes" PRIMARY KEY,
            "Purpose" TEXT NOT NULL,
            "CategoryCode" TEXT NULL,
            "DestinationId" TEXT NOT NULL
        )
        """,
        """CREATE INDEX IF NOT EXISTS "IX_PrintJobs_CreatedAt" ON "PrintJobs" ("CreatedAt")""",
        """CREATE INDEX IF NOT EXISTS "IX_PrintJobs_Status" ON "PrintJobs" ("Status")""",
        """CREATE INDEX IF NOT EXISTS "IX_PrintRoutes_Purpose_CategoryCode" ON "PrintRoutes" ("Purpose", "CategoryCode")""",
    ];

    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        // This method opens no transaction and runs the statements one at a time, so a failure
        // part way leaves the earlier ones applied; a later call skips those and finishes the
        // rest.
        foreach (var sql in Statements)
            await db.Database.ExecuteSqlRawAsync(sql, ct);
    }
}
