/*
 * Pure rules comparing a fiscal journal read with a database cursor of highest coupon number and
 * coupon count, plus the fault codes and messages the guard reports. Evaluate detects a corrupt
 * journal, a missing database and a database behind the journal; ShouldAdvanceJournal detects the
 * opposite, a database ahead of it.
 */
using TelvoBex.Infrastructure.Security;

namespace TelvoBex.Application.Integrity;

public static class FiscalIntegrityRules
{
    public const string DbMissing = "DbMissing";
    /// <summary>
    /// The guard audits a mismatch only for DbRolledBack and JournalCorrupt.
    /// </summary>
    public const string DbRolledBack = "DbRolledBack";
    public const string JournalCorrupt = "JournalCorrupt";
    public const string DbUnreadable = "DbUnreadable";
    public const string AuditChainBroken = "AuditChainBroken";
    public const string CouponTampered = "CouponTampered";
    public const string DataAccessDenied = "DataAccessDenied";

    public const string MessageDbMissing =
        "Baza fiskale mungon nga disku. Shitja është e bllokuar. Kthejeni skedarin telrador.db në vendin e tij.";

    public const string MessageDbRolledBack =
        "Baza fiskale nuk përputhet me regjistrin e kuponëve (ndërhyrje ose skedar i vjetër). Shitja është e bllokuar.";

    public const string MessageJournalCorrupt =
        "Regjistri fiskal është i dëmtuar. Shitja është e bllokuar.";

    public const string MessageDbUnreadable =
        "Baza fiskale nuk mund të lexohet. Shitja është e bllokuar.";

    /// <summary>
    /// A null reason is replaced by a default text.
    /// </summary>
    public static string MessageCouponTampered(ulong couponNumber, string? reason)
        => $"Kuponi {couponNumber} nuk përputhet me payload-in e nënshkruar: {reason ?? "ndryshim i rreshtit"}. " +
           "Shitja është e bllokuar derisa Admin-i ta pranojë ndërhyrjen me çelësin e rikuperimit.";

    public static string MessageAuditChainBroken(long seq, string? reason)
        => $"Zinxhiri i auditit është i thyer te rreshti {seq}: {reason ?? "hash-i nuk përputhet"}. " +
           "Shitja është e bllokuar derisa Admin-i ta pranojë ndërhyrjen me çelësin e rikuperimit.";

    /// <summary>
    /// A first run, before any journal file exists, may create an empty database. Once
    /// any coupon has been issued, losing the database file is an integrity fault.
    /// </summary>
    public static bool AllowCreateEmptyDatabase(FiscalJournalRead journal)
    {
        // A corrupt journal never permits an empty database, even when it carries no snapshot.
        if (journal.Corrupt)
            return false;

        return journal.Snapshot is null || journal.Snapshot.CouponNumber == 0;
    }

    public static FiscalIntegrityResult Evaluate(
        FiscalJournalRead journal,
        FiscalDbCursor db,
        bool dbFileExists)
    {
        // Corruption is checked first, so it is reported even when the database file is missing.
        if (journal.Corrupt)
            return FiscalIntegrityResult.Fault(JournalCorrupt, MessageJournalCorrupt);

        var snap = journal.Snapshot;

        if (!dbFileExists)
        {
            // Either a positive number or a positive count proves coupons were issued; a snapshot
            // with number 0 and count 2 still yields DbMissing.
            if (snap is { CouponNumber: > 0 } || snap is { CouponCount: > 0 })
                return FiscalIntegrityResult.Fault(DbMissing, MessageDbMissing);

            return FiscalIntegrityResult.Healthy();
        }

        // An existing database with no snapshot is healthy; the repair path then bootstraps the
        // journal.
        if (snap is null)
            return FiscalIntegrityResult.Healthy();

        // Journal at number 12, count 12 against database max 10, count 12 fails on the number;
        // equal or larger database values pass.
        if (snap.CouponNumber > db.MaxCouponNumber || snap.CouponCount > db.CouponCount)
            return FiscalIntegrityResult.Fault(DbRolledBack, MessageDbRolledBack);

        return FiscalIntegrityResult.Healthy();
    }

    /// <summary>
    /// Returns true when telrador.db holds coupons the journal has not yet witnessed: a newer
    /// coupon number or simply more rows. The rollback predicate above already refuses
    /// anything where telrador.db ended up BEHIND the journal.
    /// </summary>
    public static bool ShouldAdvanceJournal(
        FiscalJournalRead journal,
        FiscalDbCursor db,
        bool dbFileExists)
    {
        // An empty coupon table has nothing to copy into the journal.
        if (!dbFileExists || journal.Corrupt || db.CouponCount == 0)
            return false;

        if (journal.Snapshot is null)
            return true;

        // Journal at number 10, count 10 against database max 10 with 11 rows advances on the
        // count alone.
        return journal.Snapshot.CouponNumber < db.MaxCouponNumber
               || journal.Snapshot.CouponCount < db.CouponCount;
    }
}
