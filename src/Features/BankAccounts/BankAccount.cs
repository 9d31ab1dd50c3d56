/*
 * Holds one bank account's stored fields and maps them to the BankAccounts table through EF Core,
 * where Configure only names the table and caps the string column lengths.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TelvoBex.Persistence;

namespace TelvoBex.Features.BankAccounts;

/// <summary>A named bank account (IBAN / SWIFT) that can be picked for an invoice's bank section.
/// `IsDefault` marks the default account.</summary>
public sealed class BankAccount
{
    /// <summary>
    /// New instances get a fresh Guid, so an id exists before the row is saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string BankName { get; set; } = "";
    public string Iban { get; set; } = "";
    public string? Swift { get; set; }
    public string? AccountHolder { get; set; }
    public string Currency { get; set; } = "EUR";
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class BankAccountConfiguration : IEntityTypeConfiguration<BankAccount>
{
    public void Configure(EntityTypeBuilder<BankAccount> e)
    {
        e.ToTable("BankAccounts");
        e.Property(x => x.BankName).HasMaxLength(100);
        // The caps of 34 and 11 match the longest IBAN and SWIFT/BIC codes, and 3 fits
        // three-letter currency codes such as EUR.
        e.Property(x => x.Iban).HasMaxLength(34);
        e.Property(x => x.Swift).HasMaxLength(11);
        e.Property(x => x.AccountHolder).HasMaxLength(200);
        e.Property(x => x.Currency).HasMaxLength(3);
    }
}
