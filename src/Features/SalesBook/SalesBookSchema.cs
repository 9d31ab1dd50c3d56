/*
 * Creates the sales-book tables and their indexes in SQLite when they are absent, then adds the
 * Grouping column to a runs table that lacks it. Every statement is guarded by IF NOT EXISTS or by
 * a column check, so EnsureAsync can run repeatedly against a new or existing database.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Persistence;

namespace TelvoBex.Features.SalesBook;

/// <summary>
/// Skema e tabelave të Regjistrit të Shitjeve. Idempotente.
/// </summary>
public static class SalesBookSchema
{
    /// <summary>
    /// The statements run in array order, and the tables come before the indexes that refer to
    /// them; keep that order when adding statements.
    /// </summary>
    public static readonly string[] Statements =
    [
        """
        CREATE TABLE IF NOT EXISTS "SalesBookEntries" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_SalesBookEntries" PRIMARY KEY,
            "Kind" TEXT NOT NULL,
            "Date" TEXT NOT NULL,
            "Number" TEXT NOT NULL,
            "BuyerName" TEXT NOT NULL,
            "BuyerCode" TEXT NOT NULL,
            "BuyerVatNumber" TEXT NULL,
            "AmountsJson" TEXT NOT NULL,
            "Note" TEXT NULL,
            "CreatedAt" TEXT NOT NULL,
            "UpdatedAt" TEXT NOT NULL,
            "OperatorId" TEXT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "SalesBookRuns" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_SalesBookRuns" PRIMARY KEY,
            "Kind" TEXT NOT NULL,
            "Period" TEXT NOT NULL,
            "From" TEXT NOT NULL,
            "To" TEXT NOT NULL,
            "RowCount" INTEGER NOT NULL,
            "RowsJson" TEXT NOT NULL,
            "TotalsJson" TEXT NOT NULL,
            "RowsSha256" TEXT NOT NULL,
            "GeneratedAt" TEXT NOT NULL,
            "OperatorId" TEXT NULL,
            "Grouping" TEXT NULL
        )
        """,
        """
        CREATE INDEX IF NOT EXISTS "IX_SalesBookEntries_Date" ON "SalesBookEntries" ("Date")
        """,
        """
        CREATE INDEX IF NOT EXISTS "IX_SalesBookRuns_Period" ON "SalesBookRuns" ("Period")
        """
    ];

    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        foreach (var sql in Statements)
        {
            await db.Database.ExecuteSqlRawAsync(sql, ct);
        }

        // Kolona e grupimit u shtua më vonë, mbi tabela ekzistuese.
        var hasGrouping = await db.Database
            .SqlQueryRaw<int>("SELECT COUNT(*) AS \"Value\" FROM pragma_table_info('SalesBookRuns') WHERE name = 'Grouping'")
            .SingleAsync(ct);
        // A freshly created runs table already has Grouping, so the count is 1 and the ALTER is
        // skipped. Only a table created before that column existed gets it here.
        if (hasGrouping == 0)
        {
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE \"SalesBookRuns\" ADD COLUMN \"Grouping\" TEXT NULL", ct);
        }
    }
}
