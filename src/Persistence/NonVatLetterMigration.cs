using Microsoft.EntityFrameworkCore;
using TelvoBex.Application.Catalog;
using TelvoBex.Domain.Entities;

namespace TelvoBex.Persistence;

/// <summary>
/// One-time migration: every article of a non-VAT-payer business that still
/// carries the "A" letter is moved to "C", clearing its cloud mirror
/// (<c>CloudSyncedAt</c>) so the corrected state is pushed to the cloud again.
///
/// Runs inside a transaction. Each change is mirrored inside the same
/// transaction as an <see cref="AuditLog"/> row, so the data change and its
/// audit commit atomically.
/// Idempotent: only touches rows still carrying "A", so a re-run changes nothing.
/// </summary>
public static class NonVatLetterMigration
{
    public const string AuditAction = "Catalog.NonVatLetterMigrated";
    private const string OldLetter = "A";

    /// <summary>Applies the migration to every non-VAT payer. Returns the number of articles moved.</summary>
    public static async Task<int> ApplyAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        // The non-VAT business list is read before the transaction begins.
        var businessIds = await db.Businesses
            .Where(x => !x.IsVatPayer)
            .Select(x => x.Id)
            .ToListAsync(ct);

        var total = 0;
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        foreach (var businessId in businessIds)
        {
            // All article entries of one business share this timestamp.
            var now = DateTimeOffset.UtcNow;

            // Captured BEFORE the change so each article's audited letter is accurate.
            var moved = await db.Articles.AsNoTracking()
                .Where(x => x.BusinessId == businessId && x.VatLetter == OldLetter)
                .ToListAsync(ct);
            foreach (var article in moved)
            {
                // The "after" payload is a copy of the captured state that differs only in the
                // letter.
                var before = AuditArticlePayload.Capture(article);
                db.AuditLogs.Add(ArticleAudit.Entry(
                    "Article.NonVatMigration", article.Id,
                    before,
                    before with { VatLetter = "C" },
                    operatorId: null,
                    at: now));
            }

            // One statement per business.
            var count = await db.Articles
                .Where(x => x.BusinessId == businessId && x.VatLetter == OldLetter)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(a => a.VatLetter, "C")
                    .SetProperty(a => a.CloudSyncedAt, (DateTimeOffset?)null),
                    ct);

            // Businesses with nothing left on "A" get no summary row, so a re-run adds no audit
            // entries.
            if (count != 0)
            {
                total += count;
                db.AuditLogs.Add(new AuditLog
                {
                    Action = AuditAction,
                    EntityType = nameof(Business),
                    EntityId = businessId.ToString(),
                    Details = $"artikuj={count}|nga={OldLetter}|ne=C",
                });
            }
        }

        // ExecuteUpdateAsync has already written the articles inside the transaction, but the
        // audit rows are only queued in the change tracker until this save. When total is zero, no
        // summary rows are queued, and no article rows either, since both queries share the same
        // filter.
        if (total > 0) await db.SaveChangesAsync(ct);
        // Commits even when nothing changed, so the transaction is always closed.
        await tx.CommitAsync(ct);

        return total;
    }
}
