using Microsoft.EntityFrameworkCore;
using TelvoBex.Persistence;

namespace TelvoBex.Features.BankAccounts;

/// <summary>Idempotent startup bootstrap for the bank-accounts module's own table, so the SQLite file
/// self-migrates on first run without an EF migration entirely inside this module (`BankAccounts`,
/// incl. `SortOrder`).</summary>
public static class BankAccountsSchema
{
    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        // CREATE TABLE IF NOT EXISTS makes reruns harmless, but an existing table is left
        // untouched, so new columns are never added by this call.
        await db.Database.ExecuteSqlRawAsync("CREATE TABLE IF NOT EXISTS \"BankAccounts\" (\n    \"Id\" TEXT NOT NULL CONSTRAINT \"PK_BankAccounts\" PRIMARY KEY,\n    \"BankName\" TEXT NOT NULL,\n    \"Iban\" TEXT NOT NULL,\n    \"Swift\" TEXT NULL,\n    \"AccountHolder\" TEXT NULL,\n    \"Currency\" TEXT NOT NULL,\n    \"IsDefault\" INTEGER NOT NULL,\n    \"IsActive\" INTEGER NOT NULL,\n    \"SortOrder\" INTEGER NOT NULL,\n    \"CreatedAt\" TEXT NOT NULL,\n    \"UpdatedAt\" TEXT NOT NULL\n)", ct);
    }
}
