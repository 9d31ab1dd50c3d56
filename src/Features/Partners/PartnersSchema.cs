/*
 * Creates the Partners table and four indexes with raw SQL when they are missing; IF NOT EXISTS
 * makes repeated runs do nothing. Ids, timestamps and texts are stored as TEXT columns, and
 * booleans and day counts as INTEGER.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Partners;

/// <summary>
/// Krijon tabelën <c>Partners</c> dhe indekset e saj kur mungojnë, me kolonat e
/// <see cref="PartnerConfiguration"/>. IF NOT EXISTS: pa dëm në çdo nisje.
/// </summary>
public static class PartnersSchema
{
    /// <summary>
    /// The table is created before the indexes that reference it. An existing table is left as it
    /// is, so a column added to this statement never reaches a database where the table already
    /// exists.
    /// </summary>
    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        await db.Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS "Partners" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_Partners" PRIMARY KEY,
                "Name" TEXT NOT NULL,
                "LegalName" TEXT NULL,
                "IsCustomer" INTEGER NOT NULL,
                "IsSupplier" INTEGER NOT NULL,
                "Nui" TEXT NULL,
                "FiscalNumber" TEXT NULL,
                "PersonalNumber" TEXT NULL,
                "IsVatPayer" INTEGER NOT NULL,
                "VatNumber" TEXT NULL,
                "Country" TEXT NULL,
                "ForeignTaxId" TEXT NULL,
                "Address" TEXT NULL,
                "City" TEXT NULL,
                "Phone" TEXT NULL,
                "Email" TEXT NULL,
                "ContactPerson" TEXT NULL,
                "PaymentTermsDays" INTEGER NULL,
                "Iban" TEXT NULL,
                "Notes" TEXT NULL,
                "Kind" TEXT NOT NULL,
                "IsActive" INTEGER NOT NULL,
                "CreatedAt" TEXT NOT NULL,
                "UpdatedAt" TEXT NOT NULL,
                "Origin" TEXT NOT NULL,
                "OriginId" TEXT NULL,
                "BusinessType" TEXT NULL,
                "Activity" TEXT NULL,
                "Website" TEXT NULL,
                "ArbkStatus" TEXT NULL,
                "ArbkCheckedAt" TEXT NULL,
                "InvoiceTemplateId" TEXT NULL
            )
            """, ct);
        // A plain index on Name.
        await db.Database.ExecuteSqlRawAsync("""CREATE INDEX IF NOT EXISTS "IX_Partners_Name" ON "Partners" ("Name")""", ct);
        // The three Kind-plus-number indexes match the lookups in
        // PartnerService.EnsureUniqueAsync. They are not UNIQUE, so the one-number-per-kind rule
        // is enforced only by that check.
        await db.Database.ExecuteSqlRawAsync("""CREATE INDEX IF NOT EXISTS "IX_Partners_Kind_Nui" ON "Partners" ("Kind", "Nui")""", ct);
        await db.Database.ExecuteSqlRawAsync("""CREATE INDEX IF NOT EXISTS "IX_Partners_Kind_FiscalNumber" ON "Partners" ("Kind", "FiscalNumber")""", ct);
        await db.Database.ExecuteSqlRawAsync("""CREATE INDEX IF NOT EXISTS "IX_Partners_Kind_PersonalNumber" ON "Partners" ("Kind", "PersonalNumber")""", ct);
    }
}
