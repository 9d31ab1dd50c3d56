/*
 * Issues two raw SQL statements in order, table then index, and both use IF NOT EXISTS so repeated
 * calls leave existing schema and rows untouched.
 */
using System.Threading;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Documents;

/// <summary>Creates the document-template table and its index if they do not exist.</summary>
public static class DocumentTemplatesSchema
{
    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        // Identifiers are quoted to keep their exact casing, the Id and timestamps are stored as
        // TEXT, the flags as INTEGER, and the layout as one JSON text column.
        await db.Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS "DocumentTemplates" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_DocumentTemplates" PRIMARY KEY,
                "Kind" TEXT NOT NULL,
                "Name" TEXT NOT NULL,
                "IsDefault" INTEGER NOT NULL,
                "LayoutJson" TEXT NOT NULL,
                "IsArchived" INTEGER NOT NULL,
                "CreatedAt" TEXT NOT NULL,
                "UpdatedAt" TEXT NOT NULL
            )
            """, ct);
        // This must run after the table statement, because the index refers to that table.
        await db.Database.ExecuteSqlRawAsync(
            """CREATE INDEX IF NOT EXISTS "IX_DocumentTemplates_Kind" ON "DocumentTemplates" ("Kind")""", ct);
    }
}
