/*
 * Creates the sales-invoice schema in SQLite: a per-year counter table, the invoice table, its
 * line table and their indexes, then three columns that were added to the invoice table later.
 * EnsureAsync first runs the fixed statements in array order, then reads the invoice table's
 * current column names once and issues an ALTER only for each name that is absent. Because the
 * column check runs after the CREATE statements, a fresh database already has every column and
 * none of the ALTERs fire.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Persistence;

namespace TelvoBex.Features.SalesInvoices;

/// <summary>
/// DDL for the sales-invoice tables. The tables are only created when they
/// do not exist, so adding a column to an existing install has to be its
/// own <c>ALTER</c> – the additions below each check pragma_table_info first,
/// which keeps the whole method safe to run on every start.
/// </summary>
public static class SalesInvoicesSchema
{
    /// <summary>
    /// Order matters here: each index comes after the table it is built on, because SQLite rejects
    /// an index on a table that does not exist yet. The counter table holds one row per Year, and
    /// the unique index on Number makes a second invoice with an already used number fail on
    /// insert.
    /// </summary>
    private static readonly string[] Statements =
    [
        """
        CREATE TABLE IF NOT EXISTS "SalesInvoiceCounters" (
            "Year" INTEGER NOT NULL CONSTRAINT "PK_SalesInvoiceCounters" PRIMARY KEY,
            "Last" INTEGER NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "SalesInvoices" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_SalesInvoices" PRIMARY KEY,
            "BusinessId" TEXT NOT NULL,
            "Year" INTEGER NOT NULL,
            "Seq" INTEGER NOT NULL,
            "Number" TEXT NOT NULL,
            "Date" TEXT NOT NULL,
            "DueDate" TEXT NULL,
            "Kind" TEXT NOT NULL,
            "Status" TEXT NOT NULL,
            "PartnerId" TEXT NOT NULL,
            "BuyerName" TEXT NOT NULL,
            "BuyerKind" TEXT NOT NULL,
            "BuyerNui" TEXT NULL,
            "BuyerFiscalNumber" TEXT NULL,
            "BuyerPersonalNumber" TEXT NULL,
            "BuyerVatNumber" TEXT NULL,
            "BuyerCountry" TEXT NULL,
            "BuyerForeignTaxId" TEXT NULL,
            "BuyerAddress" TEXT NULL,
            "BuyerCity" TEXT NULL,
            "SellerName" TEXT NOT NULL,
            "SellerNui" TEXT NOT NULL,
            "SellerVatNumber" TEXT NULL,
            "SellerAddress" TEXT NULL,
            "SellerCity" TEXT NULL,
            "SellerPhone" TEXT NULL,
            "SellerWasVatPayer" INTEGER NOT NULL,
            "CoveredByCouponId" TEXT NULL,
            "CoveredByCouponNumber" INTEGER NULL,
            "Notes" TEXT NULL,
            "NetMinor" INTEGER NOT NULL,
            "VatMinor" INTEGER NOT NULL,
            "GrossMinor" INTEGER NOT NULL,
            "PaymentStatus" TEXT NOT NULL,
            "PaidOn" TEXT NULL,
            "PaymentMethod" TEXT NULL,
            "CreatedAt" TEXT NOT NULL,
            "OperatorId" TEXT NULL,
            "CancelledAt" TEXT NULL,
            "CancelledBy" TEXT NULL,
            "CancelReason" TEXT NULL,
            "Language" TEXT NOT NULL,
            "BankAccountsJson" TEXT NULL,
            "TemplateId" TEXT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "SalesInvoiceLines" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_SalesInvoiceLines" PRIMARY KEY,
            "InvoiceId" TEXT NOT NULL,
            "LineNo" INTEGER NOT NULL,
            "ArticleId" TEXT NULL,
            "Description" TEXT NOT NULL,
            "UnitCode" TEXT NOT NULL,
            "QuantityMilli" INTEGER NOT NULL,
            "UnitPriceMinor" INTEGER NOT NULL,
            "VatLetter" TEXT NOT NULL,
            "VatPercent" TEXT NOT NULL,
            "GrossMinor" INTEGER NOT NULL,
            "DiscountMinor" INTEGER NOT NULL,
            "StockMovementId" TEXT NULL,
            CONSTRAINT "FK_SalesInvoiceLines_SalesInvoices_InvoiceId" FOREIGN KEY ("InvoiceId") REFERENCES "SalesInvoices" ("Id") ON DELETE CASCADE
        )
        """,
        """CREATE INDEX IF NOT EXISTS "IX_SalesInvoiceLines_InvoiceId" ON "SalesInvoiceLines" ("InvoiceId")""",
        """CREATE INDEX IF NOT EXISTS "IX_SalesInvoices_CoveredByCouponId" ON "SalesInvoices" ("CoveredByCouponId")""",
        """CREATE INDEX IF NOT EXISTS "IX_SalesInvoices_Date" ON "SalesInvoices" ("Date")""",
        """CREATE UNIQUE INDEX IF NOT EXISTS "IX_SalesInvoices_Number" ON "SalesInvoices" ("Number")""",
        """CREATE INDEX IF NOT EXISTS "IX_SalesInvoices_PartnerId" ON "SalesInvoices" ("PartnerId")""",
    ];

    /// <summary>
    /// Call this before anything reads or writes these tables. Each statement is sent as its own
    /// command, so a failure part-way leaves the earlier statements applied; a later run picks up
    /// from there.
    /// </summary>
    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        foreach (var sql in Statements)
            await db.Database.ExecuteSqlRawAsync(sql, ct);

        // Columns added after a table already existed in the field.
        var columns = await db.Database.SqlQueryRaw<string>(
            """SELECT name AS "Value" FROM pragma_table_info('SalesInvoices')""").ToListAsync(ct);

        // SQLite only allows ADD COLUMN with NOT NULL when a default is given, so existing
        // invoices receive 'sq' here. The name match is exact and case-sensitive.
        if (!columns.Contains("Language"))
            await db.Database.ExecuteSqlRawAsync(
                """ALTER TABLE SalesInvoices ADD COLUMN Language TEXT NOT NULL DEFAULT 'sq'""", ct);
        // Nullable, so rows that already exist simply get NULL and need no default.
        if (!columns.Contains("BankAccountsJson"))
            await db.Database.ExecuteSqlRawAsync(
                "ALTER TABLE SalesInvoices ADD COLUMN BankAccountsJson TEXT NULL", ct);
        // Checked last, but the three checks are independent; any mix of missing columns is added
        // in one run.
        if (!columns.Contains("TemplateId"))
            await db.Database.ExecuteSqlRawAsync(
                "ALTER TABLE SalesInvoices ADD COLUMN TemplateId TEXT NULL", ct);
    }
}
