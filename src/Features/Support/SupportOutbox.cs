using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Support;

/// <summary>
/// One support ticket waiting for the cloud: the serialized payload keeps the same ClientId across
/// every attempt, so a resend never creates a second ticket.
/// </summary>
public sealed class SupportOutboxItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ClientId { get; set; }
    public string PayloadJson { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public int Attempts { get; set; }
    public string? LastError { get; set; }
}

/// <summary>Maps the support queue; one row per ClientId.</summary>
public sealed class SupportOutboxConfiguration : IEntityTypeConfiguration<SupportOutboxItem>
{
    public void Configure(EntityTypeBuilder<SupportOutboxItem> e)
    {
        e.ToTable("SupportOutbox");
        e.HasKey(x => x.Id);
        e.Property(x => x.Id).ValueGeneratedNever();
        e.Property(x => x.PayloadJson).IsRequired();
        e.Property(x => x.LastError).HasMaxLength(200);
        // The same unique index is created by SupportSchema, so the two must stay in step.
        e.HasIndex(x => x.ClientId).IsUnique();
    }
}

/// <summary>
/// Creates the support queue table on databases that predate it; safe to run on every start.
/// </summary>
public static class SupportSchema
{
    private static readonly string[] Statements =
    [
        """
        CREATE TABLE IF NOT EXISTS "SupportOutbox" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_SupportOutbox" PRIMARY KEY,
            "ClientId" TEXT NOT NULL,
            "PayloadJson" TEXT NOT NULL,
            "CreatedAt" TEXT NOT NULL,
            "Attempts" INTEGER NOT NULL DEFAULT 0,
            "LastError" TEXT NULL
        )
        """,
        """
        CREATE UNIQUE INDEX IF NOT EXISTS "IX_SupportOutbox_ClientId" ON "SupportOutbox" ("ClientId")
        """,
    ];

    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        foreach (var sql in Statements)
            await db.Database.ExecuteSqlRawAsync(sql, ct);
    }
}
