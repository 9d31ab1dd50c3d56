using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TelvoBex.Domain;

namespace TelvoBex.Features.Reports;

/// <summary>
/// A report the operator has named once and wants back — the same <see cref="ReportDefinition"/> the
/// builder takes in, persisted as its JSON. Deliberately only the definition: the headings and the
/// numbers are always re-resolved against the live books, so a match entered since it was saved shows up
/// when it is run, not frozen away.
/// </summary>
public sealed class SavedReport
{
    /// <summary>
    /// The id is set when the object is built, before it is saved, so a new report has its key even
    /// before the insert.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    [MaxLength(100)]
    public string Name { get; set; } = "";

    /// <summary>The <see cref="ReportDefinition"/>, as JSON.</summary>
    public string Definition { get; set; } = "";

    public DateTimeOffset CreatedAt { get; set; }

    public Guid? CreatedBy { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }

    public Guid? UpdatedBy { get; set; }
}

/// <summary>Shape of the <c>SavedReports</c> table.</summary>
public sealed class SavedReportConfiguration : IEntityTypeConfiguration<SavedReport>
{
    public void Configure(EntityTypeBuilder<SavedReport> e)
    {
        e.ToTable("SavedReports");
        e.HasKey(x => x.Id);
        // Only the length is configured here; nothing in the table or the model makes Name unique,
        // and the service enforces that instead.
        e.Property(x => x.Name).HasMaxLength(100);
    }
}

/// <summary>
/// Creates <c>SavedReports</c> when it isn't there yet.
/// </summary>
public static class SavedReportsSchema
{
    /// <summary>
    /// Written to be idempotent, IF NOT EXISTS, so it can run on every start; an existing table is
    /// left as it is, even if its columns differ.
    /// </summary>
    private static readonly string[] Statements =
    [
        """
        CREATE TABLE IF NOT EXISTS "SavedReports" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_SavedReports" PRIMARY KEY,
            "Name" TEXT NOT NULL,
            "Definition" TEXT NOT NULL,
            "CreatedAt" TEXT NOT NULL,
            "CreatedBy" TEXT NULL,
            "UpdatedAt" TEXT NOT NULL,
            "UpdatedBy" TEXT NULL
        )
        """,
    ];

    /// <summary>
    /// Statements run one by one in order and without a transaction, so a failure midway leaves the
    /// earlier ones applied.
    /// </summary>
    public static async Task EnsureAsync(Persistence.TelradorDbContext db, CancellationToken ct = default)
    {
        foreach (var sql in Statements)
            await db.Database.ExecuteSqlRawAsync(sql, ct);
    }
}
