/*
 * Runs a fixed list of DDL statements against the context's database to add the dining areas,
 * tables, orders, order lines, order counters and order payments tables, with their indexes. The
 * static statement list is the only state, and EnsureAsync is the only entry point. Order matters:
 * each index follows the table it covers, and the order lines' foreign key points at TableOrders,
 * which is created before it. A table that already exists is left as it is. A column added to the
 * model later therefore needs its own statement, because these will not add it.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Tables;

/// <summary>
/// Creates the dine-in tables on databases that predate them, matching
/// <see cref="TablesConfiguration"/>: every statement is <c>IF NOT EXISTS</c>, so it runs on every start.
/// </summary>
public static class TablesSchema
{
    /// <summary>
    /// "Number" has a unique index, so two orders can never share a number. Deleting an order also
    /// deletes its lines through ON DELETE CASCADE, but its payments are not deleted.
    /// "PaidQuantityMilli" defaults to 0, so a line inserted without it starts unpaid.
    /// </summary>
    private static readonly string[] Statements =
    [
        """
        CREATE TABLE IF NOT EXISTS "DiningAreas" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_DiningAreas" PRIMARY KEY,
            "Name" TEXT NOT NULL,
            "SortOrder" INTEGER NOT NULL,
            "IsActive" INTEGER NOT NULL,
            "CreatedAt" TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "DiningTables" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_DiningTables" PRIMARY KEY,
            "AreaId" TEXT NOT NULL,
            "Name" TEXT NOT NULL,
            "Seats" INTEGER NOT NULL,
            "Shape" TEXT NOT NULL,
            "X" INTEGER NOT NULL,
            "Y" INTEGER NOT NULL,
            "Width" INTEGER NOT NULL,
            "Height" INTEGER NOT NULL,
            "IsActive" INTEGER NOT NULL,
            "CreatedAt" TEXT NOT NULL
        )
        """,
        """CREATE INDEX IF NOT EXISTS "IX_DiningTables_AreaId" ON "DiningTables" ("AreaId")""",
        """
        CREATE TABLE IF NOT EXISTS "TableOrders" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_TableOrders" PRIMARY KEY,
            "Number" INTEGER NOT NULL,
            "TableId" TEXT NOT NULL,
            "Guests" INTEGER NOT NULL,
            "WaiterId" TEXT NULL,
            "Status" TEXT NOT NULL,
            "OpenedAt" TEXT NOT NULL,
            "OpenedBy" TEXT NULL,
            "ClosedAt" TEXT NULL,
            "ClosedBy" TEXT NULL,
            "CancelReason" TEXT NULL
        )
        """,
        """CREATE INDEX IF NOT EXISTS "IX_TableOrders_TableId_Status" ON "TableOrders" ("TableId", "Status")""",
        """CREATE UNIQUE INDEX IF NOT EXISTS "IX_TableOrders_Number" ON "TableOrders" ("Number")""",
        """
        CREATE TABLE IF NOT EXISTS "TableOrderLines" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_TableOrderLines" PRIMARY KEY,
            "OrderId" TEXT NOT NULL,
            "LineNo" INTEGER NOT NULL,
            "ArticleId" TEXT NOT NULL,
            "Name" TEXT NOT NULL,
            "QuantityMilli" INTEGER NOT NULL,
            "UnitPriceMinor" INTEGER NOT NULL,
            "UnitCode" TEXT NOT NULL,
            "CategoryCode" TEXT NOT NULL,
            "Note" TEXT NULL,
            "AddedAt" TEXT NOT NULL,
            "AddedBy" TEXT NULL,
            "SentAt" TEXT NULL,
            "VoidedAt" TEXT NULL,
            "VoidedBy" TEXT NULL,
            "VoidReason" TEXT NULL,
            "PaidQuantityMilli" INTEGER NOT NULL DEFAULT 0,
            CONSTRAINT "FK_TableOrderLines_TableOrders_OrderId" FOREIGN KEY ("OrderId") REFERENCES "TableOrders" ("Id") ON DELETE CASCADE
        )
        """,
        """CREATE INDEX IF NOT EXISTS "IX_TableOrderLines_OrderId" ON "TableOrderLines" ("OrderId")""",
        """
        CREATE TABLE IF NOT EXISTS "TableOrderCounters" (
            "Id" INTEGER NOT NULL CONSTRAINT "PK_TableOrderCounters" PRIMARY KEY,
            "Last" INTEGER NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "TableOrderPayments" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_TableOrderPayments" PRIMARY KEY,
            "OrderId" TEXT NOT NULL,
            "CouponId" TEXT NOT NULL,
            "CouponNumber" INTEGER NOT NULL,
            "AmountMinor" INTEGER NOT NULL,
            "PaidAt" TEXT NOT NULL,
            "OperatorId" TEXT NULL
        )
        """,
        """CREATE INDEX IF NOT EXISTS "IX_TableOrderPayments_OrderId" ON "TableOrderPayments" ("OrderId")""",
        """CREATE INDEX IF NOT EXISTS "IX_TableOrderPayments_CouponId" ON "TableOrderPayments" ("CouponId")""",
    ];

    /// <summary>
    /// Statements run one at a time and outside a transaction. If one fails, the earlier ones stay
    /// applied, and a later run skips them because of IF NOT EXISTS.
    /// </summary>
    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        // The SQL is plain text with no placeholders, so ExecuteSqlRawAsync passes no parameters.
        foreach (var sql in Statements)
            await db.Database.ExecuteSqlRawAsync(sql, ct);
    }
}
