/*
 * Creates the ArticleBarcodes table and its two indexes only when they are absent, so repeated
 * runs leave an existing database unchanged.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Catalog.Barcodes;

/// <summary>
/// Krijon tabelën <c>ArticleBarcodes</c> dhe indekset e saj kur mungojnë.
/// </summary>
public static class BarcodesSchema
{
    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        await db.Database.ExecuteSqlAsync($"""
            CREATE TABLE IF NOT EXISTS "ArticleBarcodes" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_ArticleBarcodes" PRIMARY KEY,
                "BusinessId" TEXT NOT NULL,
                "ArticleId" TEXT NOT NULL,
                "Code" TEXT NOT NULL,
                "CreatedAt" TEXT NOT NULL
            )
            """, ct);
        await db.Database.ExecuteSqlAsync(
            $"""CREATE INDEX IF NOT EXISTS "IX_ArticleBarcodes_ArticleId" ON "ArticleBarcodes" ("ArticleId")""", ct);
        // This unique index allows one row per code within a business, so a save that slips past
        // the service's duplicate check fails here instead.
        await db.Database.ExecuteSqlAsync(
            $"""CREATE UNIQUE INDEX IF NOT EXISTS "IX_ArticleBarcodes_BusinessId_Code" ON "ArticleBarcodes" ("BusinessId", "Code")""", ct);
    }
}
