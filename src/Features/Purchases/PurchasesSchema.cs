/*
 * Creates the purchase tables and their indexes in the SQLite database at startup without
 * migrations, using statements that do nothing when the object already exists, so running them on
 * every start is harmless. CREATE TABLE IF NOT EXISTS never changes an existing table, so
 * EnsureAsync then reads the line table's columns and adds the lot and expiry columns when a
 * database predates them.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Purchases;

/// <summary>
/// Self-healing creation or alignment of the purchase tables until migrations are added.
/// Idempotent statements run at runtime.
/// </summary>
public static class PurchasesSchema
{
    /// <summary>Idempotent statements run at every application start (CREATE IF NOT EXISTS).</summary>
    private static readonly string[] Statements =
    [
        """
        CREATE TABLE IF NOT EXISTS "PurchaseInvoices" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_PurchaseInvoices" PRIMARY KEY,
            "BusinessId" TEXT NOT NULL,
            "PartnerId" TEXT NOT NULL,
            "Number" TEXT NOT NULL,
            "Date" TEXT NOT NULL,
            "Kind" TEXT NOT NULL,
            "Document" TEXT NOT NULL,
            "Status" TEXT NOT NULL,
            "Notes" TEXT NULL,
            "NetMinor" INTEGER NOT NULL,
            "VatMinor" INTEGER NOT NULL,
            "GrossMinor" INTEGER NOT NULL,
            "BusinessWasVatPayer" INTEGER NOT NULL,
            "CreatedAt" TEXT NOT NULL,
            "OperatorId" TEXT NULL,
            "CancelledAt" TEXT NULL,
            "CancelledBy" TEXT NULL,
            "CancelReason" TEXT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "PurchaseInvoiceLines" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_PurchaseInvoiceLines" PRIMARY KEY,
            "InvoiceId" TEXT NOT NULL,
            "LineNo" INTEGER NOT NULL,
            "StockItemId" TEXT NULL,
            "Description" TEXT NOT NULL,
            "QuantityMilli" INTEGER NOT NULL,
            "UnitPriceMinor" INTEGER NOT NULL,
            "VatRate" TEXT NOT NULL,
            "Purpose" TEXT NOT NULL,
            "Deductible" INTEGER NOT NULL,
            "NetMinor" INTEGER NOT NULL,
            "VatMinor" INTEGER NOT NULL,
            "GrossMinor" INTEGER NOT NULL,
            "UnitCostMinor" INTEGER NOT NULL,
            "CostBasis" TEXT NOT NULL,
            "LotNo" TEXT NULL,
            "ExpiryDate" TEXT NULL,
            CONSTRAINT "FK_PurchaseInvoiceLines_PurchaseInvoices_InvoiceId" FOREIGN KEY ("InvoiceId") REFERENCES "PurchaseInvoices" ("Id") ON DELETE CASCADE
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "PurchaseAttachments" (
            "InvoiceId" TEXT NOT NULL CONSTRAINT "PK_PurchaseAttachments" PRIMARY KEY,
            "FileName" TEXT NOT NULL,
            "ContentType" TEXT NOT NULL,
            "Content" BLOB NOT NULL,
            "CreatedAt" TEXT NOT NULL
        )
        """,
        """CREATE INDEX IF NOT EXISTS "IX_PurchaseInvoiceLines_InvoiceId" ON "PurchaseInvoiceLines" ("InvoiceId")""",
        """CREATE INDEX IF NOT EXISTS "IX_PurchaseInvoiceLines_StockItemId" ON "PurchaseInvoiceLines" ("StockItemId")""",
        """CREATE INDEX IF NOT EXISTS "IX_PurchaseInvoices_Date" ON "PurchaseInvoices" ("Date")""",
        """CREATE INDEX IF NOT EXISTS "IX_PurchaseInvoices_PartnerId_Number" ON "PurchaseInvoices" ("PartnerId", "Number")""",
    ];

    /// <summary>
    /// Runs at application start. Executes each statement on its own, then adds
    /// the lot and expiry columns to a line table created before they existed.
    /// </summary>
    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        // Order matters: PurchaseInvoices is created before PurchaseInvoiceLines, whose foreign
        // key references it, and each table comes before the indexes on it; every statement is
        // executed separately rather than as one batch.
        foreach (var statement in Statements)
            await db.Database.ExecuteSqlRawAsync(statement, ct);

        var columns = await db.Database
            .SqlQueryRaw<string>("SELECT name AS \"Value\" FROM pragma_table_info('PurchaseInvoiceLines')")
            .ToListAsync(ct);

        // A table just created by the statements above already has LotNo and ExpiryDate, so both
        // checks find them and nothing is altered; only an older table lacking them is extended,
        // with nullable columns so existing rows stay valid.
        if (!columns.Contains("LotNo"))
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE PurchaseInvoiceLines ADD COLUMN LotNo TEXT NULL", ct);
        // Checked independently of LotNo, so a table that has LotNo but not ExpiryDate gets only
        // the missing column.
        if (!columns.Contains("ExpiryDate"))
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE PurchaseInvoiceLines ADD COLUMN ExpiryDate TEXT NULL", ct);
    }
}
