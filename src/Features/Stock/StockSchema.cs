/*
 * Creates the stock tables and their indexes by running fixed raw SQL statements. Each statement
 * is guarded with IF NOT EXISTS, so repeated calls leave existing tables and rows untouched. After
 * that it adds two nullable columns to tables that were created before those columns existed. No
 * EF migration is involved: EnsureAsync takes the app's DbContext and issues SQLite-specific SQL
 * directly.
 */
using Microsoft.EntityFrameworkCore;

namespace TelvoBex.Features.Stock;

/// <summary>
/// Self-heal DDL for the stock tables — <c>CREATE TABLE IF NOT EXISTS</c> + <c>CREATE INDEX IF NOT EXISTS</c> only,
/// no EF migration.
/// </summary>
public static class StockSchema
{
    /// <summary>
    /// Runs in array order, so every table exists before the CREATE INDEX statements that reference
    /// it. The unique index on StockMovements.Seq makes inserting a duplicate sequence number fail.
    /// MinQuantityMilli and OpeningClosedAt are also in the table definitions, so a freshly created
    /// table already has them and the later probes skip their ALTER.
    /// </summary>
    private static readonly string[] Statements =
    {
        """
        CREATE TABLE IF NOT EXISTS "StockBalances" (
            "StockItemId" TEXT NOT NULL CONSTRAINT "PK_StockBalances" PRIMARY KEY,
            "BusinessId" TEXT NOT NULL,
            "QuantityMilli" INTEGER NOT NULL,
            "AvgCostMinor" INTEGER NOT NULL,
            "LastSeq" INTEGER NOT NULL,
            "UpdatedAt" TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "StockCouponPosts" (
            "CouponId" TEXT NOT NULL CONSTRAINT "PK_StockCouponPosts" PRIMARY KEY,
            "PostedAt" TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "StockItems" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_StockItems" PRIMARY KEY,
            "BusinessId" TEXT NOT NULL,
            "ArticleId" TEXT NULL,
            "Name" TEXT NOT NULL,
            "UnitCode" TEXT NOT NULL,
            "TracksStock" INTEGER NOT NULL,
            "CreatedAt" TEXT NOT NULL,
            "UpdatedAt" TEXT NOT NULL,
            "MinQuantityMilli" INTEGER NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "StockMovements" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_StockMovements" PRIMARY KEY,
            "Seq" INTEGER NOT NULL,
            "BusinessId" TEXT NOT NULL,
            "StockItemId" TEXT NOT NULL,
            "Type" TEXT NOT NULL,
            "QuantityMilli" INTEGER NOT NULL,
            "UnitCostMinor" INTEGER NOT NULL,
            "CostBasis" TEXT NULL,
            "OccurredAt" TEXT NOT NULL,
            "CreatedAt" TEXT NOT NULL,
            "OperatorId" TEXT NULL,
            "CouponId" TEXT NULL,
            "CouponLineId" TEXT NULL,
            "PurchaseInvoiceLineId" TEXT NULL,
            "ReversesMovementId" TEXT NULL,
            "Reason" TEXT NULL,
            "PrevHash" TEXT NOT NULL,
            "Hash" TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "StockState" (
            "Id" INTEGER NOT NULL CONSTRAINT "PK_StockState" PRIMARY KEY,
            "StartedAt" TEXT NOT NULL,
            "CouponsBefore" INTEGER NOT NULL,
            "OpeningClosedAt" TEXT NULL
        )
        """,
        @"CREATE INDEX IF NOT EXISTS ""IX_StockItems_ArticleId"" ON ""StockItems"" (""ArticleId"")",
        @"CREATE INDEX IF NOT EXISTS ""IX_StockMovements_CouponId"" ON ""StockMovements"" (""CouponId"")",
        @"CREATE INDEX IF NOT EXISTS ""IX_StockMovements_PurchaseInvoiceLineId"" ON ""StockMovements"" (""PurchaseInvoiceLineId"")",
        @"CREATE UNIQUE INDEX IF NOT EXISTS ""IX_StockMovements_Seq"" ON ""StockMovements"" (""Seq"")",
        @"CREATE INDEX IF NOT EXISTS ""IX_StockMovements_StockItemId"" ON ""StockMovements"" (""StockItemId"")"
    };

    /// <summary>
    /// A second call finds every object in place and changes nothing. If one statement throws, the
    /// rest are not run, but the statements already executed stay applied. A rerun continues safely
    /// because every step is guarded.
    /// </summary>
    public static async Task EnsureAsync(Persistence.TelradorDbContext db, CancellationToken ct = default)
    {
        foreach (var sql in Statements)
            await db.Database.ExecuteSqlRawAsync(sql, ct);

        // A column added after the table may already exist is never applied by CREATE TABLE IF NOT EXISTS.
        // SQLite has no ADD COLUMN IF NOT EXISTS, so probe the table first.
        var cols = await db.Database.SqlQueryRaw<string>(@"SELECT name AS ""Value"" FROM pragma_table_info('StockItems')").ToListAsync(ct);
        // The query aliases name to "Value" because SqlQueryRaw<string> reads a scalar column by
        // that name; the result is the list of column names in StockItems.
        if (!cols.Contains("MinQuantityMilli"))
            await db.Database.ExecuteSqlRawAsync(@"ALTER TABLE StockItems ADD COLUMN MinQuantityMilli INTEGER NULL", ct);

        // Same probe for StockState.OpeningClosedAt.
        var stockStateCols = await db.Database.SqlQueryRaw<string>(@"SELECT name AS ""Value"" FROM pragma_table_info('StockState')").ToListAsync(ct);
        // Without this check, a StockState table created before OpeningClosedAt existed would lack
        // the column.
        if (!stockStateCols.Contains("OpeningClosedAt"))
            await db.Database.ExecuteSqlRawAsync(@"ALTER TABLE StockState ADD COLUMN OpeningClosedAt TEXT NULL", ct);
    }
}
