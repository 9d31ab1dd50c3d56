using Microsoft.EntityFrameworkCore;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Accounting.TelradorLink;

/// <summary>
/// Creates the two tables the link uses, plus their LocalId index, in our own database.
/// This uses plain SQL rather than an EF migration.
///
/// Idempotent and cheap: every statement is <c>IF NOT EXISTS</c>.
/// </summary>
public static class TelradorLinkSchema
{
    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        // The columns must match TelradorLinkSetting and TelradorLinkConfiguration by hand; adding a
        // property means adding a column here, since an existing table is never altered.
        await db.Database.ExecuteSqlAsync($"""
            CREATE TABLE IF NOT EXISTS "TelradorLinkSettings" (
                "Id" INTEGER NOT NULL CONSTRAINT "PK_TelradorLinkSettings" PRIMARY KEY,
                "TelradorUrl" TEXT NULL,
                "OperatorCode" TEXT NULL,
                "PinProtected" TEXT NULL,
                "LastSyncAt" TEXT NULL,
                "LastAttemptAt" TEXT NULL,
                "LastError" TEXT NULL,
                "UpdatedAt" TEXT NOT NULL
            )
            """, ct);

        // The composite primary key matches the EF key on Kind and TelradorKey, so one object of the
        // other instance maps to one row.
        await db.Database.ExecuteSqlAsync($"""
            CREATE TABLE IF NOT EXISTS "TelradorImports" (
                "Kind" TEXT NOT NULL,
                "TelradorKey" TEXT NOT NULL,
                "LocalId" TEXT NOT NULL,
                "ImportedAt" TEXT NOT NULL,
                "UpdatedAt" TEXT NOT NULL,
                "Hash" TEXT NOT NULL,
                CONSTRAINT "PK_TelradorImports" PRIMARY KEY ("Kind", "TelradorKey")
            )
            """, ct);

        await db.Database.ExecuteSqlAsync($"""
            CREATE INDEX IF NOT EXISTS "IX_TelradorImports_LocalId" ON "TelradorImports" ("LocalId")
            """, ct);
    }
}
