/*
 * Creates the pharmacy tables and indexes with raw SQLite statements that match
 * PharmacyConfiguration, then copies legacy parent links from PharmacyArticles into
 * ArticleStockLinks. IF NOT EXISTS lets EnsureAsync run on every start without error.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Pharmacy;

public static class PharmacySchema
{
    /// <summary>
    /// Booleans are stored as INTEGER, and Guids and timestamps as TEXT. An existing table is never
    /// altered, so a column added here does not reach a database that already has that table. The
    /// indexes come after their tables because SQLite can only index a table that exists.
    /// </summary>
    private static readonly string[] Statements = new[]
    {
        """
        CREATE TABLE IF NOT EXISTS "PharmacyArticles" (
            "ArticleId" TEXT NOT NULL CONSTRAINT "PK_PharmacyArticles" PRIMARY KEY,
            "RequiresPrescription" INTEGER NOT NULL,
            "Controlled" INTEGER NOT NULL,
            "UpdatedAt" TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "Prescriptions" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_Prescriptions" PRIMARY KEY,
            "CouponId" TEXT NOT NULL,
            "CouponNumber" INTEGER NOT NULL,
            "IssuedAt" TEXT NOT NULL,
            "Number" TEXT NULL,
            "Doctor" TEXT NULL,
            "OperatorId" TEXT NOT NULL,
            "HasControlled" INTEGER NOT NULL,
            "CreatedAt" TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "PrescriptionLines" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_PrescriptionLines" PRIMARY KEY,
            "PrescriptionId" TEXT NOT NULL,
            "ArticleId" TEXT NULL,
            "Name" TEXT NOT NULL,
            "QuantityMilli" INTEGER NOT NULL,
            "UnitCode" TEXT NOT NULL,
            "Controlled" INTEGER NOT NULL,
            CONSTRAINT "FK_PrescriptionLines_Prescriptions_PrescriptionId" FOREIGN KEY ("PrescriptionId") REFERENCES "Prescriptions" ("Id") ON DELETE CASCADE
        )
        """,
        "CREATE INDEX IF NOT EXISTS \"IX_PrescriptionLines_PrescriptionId\" ON \"PrescriptionLines\" (\"PrescriptionId\")",
        "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_Prescriptions_CouponId\" ON \"Prescriptions\" (\"CouponId\")",
        "CREATE INDEX IF NOT EXISTS \"IX_Prescriptions_IssuedAt\" ON \"Prescriptions\" (\"IssuedAt\")"
    };

    /// <summary>
    /// Statements run one by one in array order. ArticleStockLinks must already exist before the
    /// legacy copy runs.
    /// </summary>
    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        foreach (var statement in Statements)
            await db.Database.ExecuteSqlRawAsync(statement, ct);

        // Lift any legacy parent link on pharmacy articles into the stock link table.
        var hasLegacy = await db.Database.SqlQueryRaw<int>(
            "SELECT COUNT(*) AS \"Value\" FROM pragma_table_info('PharmacyArticles') WHERE name = 'ParentArticleId'").SingleAsync(ct) > 0;
        if (hasLegacy)
            await db.Database.ExecuteSqlRawAsync(
                """
                INSERT OR IGNORE INTO "ArticleStockLinks" ("ArticleId", "StockArticleId", "Kind", "Units", "UpdatedAt")
                  SELECT "ArticleId", "ParentArticleId", 'part', "UnitsInParent", "UpdatedAt" FROM "PharmacyArticles"
                  WHERE "ParentArticleId" IS NOT NULL AND "UnitsInParent" IS NOT NULL
                """, ct);
    }
}
