/*
 * Entity classes for operator-entered sales-book entries and for stored runs, with EF Core
 * configurations that map them to the SalesBookEntries and SalesBookRuns tables. Amounts, rows and
 * totals are kept as JSON text. The configurations add length limits and the same Date and Period
 * indexes that the raw schema creates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelvoBex.Features.SalesBook;

/// <summary>Një rresht i Regjistrit të Shitjeve i futur nga operatori.</summary>
public sealed class SalesBookEntry
{
    public SalesBookEntry()
    {
    }

    /// <summary>
    /// Each new instance gets a fresh id, so an entity built without setting Id is already
    /// distinct.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Kind { get; set; } = "vat";

    public string Date { get; set; } = "";

    public string Number { get; set; } = "";

    public string BuyerName { get; set; } = "";

    public string BuyerCode { get; set; } = "";

    public string? BuyerVatNumber { get; set; }

    /// <summary>
    /// Defaults to an empty JSON object, so a row saved without amounts still holds parseable JSON.
    /// </summary>
    public string AmountsJson { get; set; } = "{}";

    public string? Note { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public Guid? OperatorId { get; set; }
}

/// <summary>Një ekzekutim i ruajtur i Regjistrit të Shitjeve.</summary>
public sealed class SalesBookRun
{
    public SalesBookRun()
    {
    }

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Kind { get; set; } = "vat";
    public string Period { get; set; } = "";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public int RowCount { get; set; }
    public string RowsJson { get; set; } = "[]";
    public string TotalsJson { get; set; } = "{}";
    /// <summary>
    /// Empty until set; the column allows up to 64 characters, the length of a hex SHA-256 digest.
    /// </summary>
    public string RowsSha256 { get; set; } = "";
    public DateTimeOffset GeneratedAt { get; set; }
    public Guid? OperatorId { get; set; }
    public string? Grouping { get; set; }
}

public sealed class SalesBookEntryConfiguration : IEntityTypeConfiguration<SalesBookEntry>
{
    public void Configure(EntityTypeBuilder<SalesBookEntry> e)
    {
        e.ToTable("SalesBookEntries");
        e.HasKey(x => x.Id);
        // These lengths are EF model metadata only: the raw CREATE TABLE declares plain TEXT
        // without sizes, and SQLite does not enforce declared lengths.
        e.Property(x => x.Kind).HasMaxLength(8);
        e.Property(x => x.Date).HasMaxLength(10);
        e.Property(x => x.Number).HasMaxLength(60);
        e.Property(x => x.BuyerName).HasMaxLength(200);
        e.Property(x => x.BuyerCode).HasMaxLength(9);
        e.Property(x => x.BuyerVatNumber).HasMaxLength(9);
        e.Property(x => x.Note).HasMaxLength(300);
        // Under EF's default naming this is IX_SalesBookEntries_Date, the same index the raw
        // schema creates.
        e.HasIndex(x => x.Date);
    }
}

public sealed class SalesBookRunConfiguration : IEntityTypeConfiguration<SalesBookRun>
{
    public void Configure(EntityTypeBuilder<SalesBookRun> e)
    {
        e.ToTable("SalesBookRuns");
        e.HasKey(x => x.Id);
        e.Property(x => x.Kind).HasMaxLength(8);
        e.Property(x => x.Period).HasMaxLength(7);
        e.Property(x => x.From).HasMaxLength(10);
        e.Property(x => x.To).HasMaxLength(10);
        e.Property(x => x.RowsSha256).HasMaxLength(64);
        e.HasIndex(x => x.Period);
    }
}
