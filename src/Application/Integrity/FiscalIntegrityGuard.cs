/*
 * Decides whether coupons may be issued by comparing a fiscal journal snapshot with the coupon
 * table and audit log in the database, then adding audit-chain and coupon-tamper blocks held in a
 * shared FiscalIntegrityState on top. CheckAsync and ReconcileAsync both run EvaluateAsync, which
 * checks file access, reads the journal and a cursor of the highest coupon number and row count,
 * and applies FiscalIntegrityRules; only ReconcileAsync may bootstrap or roll the journal forward.
 * WithChain then turns a healthy database verdict into a chain or coupon fault where the state
 * says so. RecordIssuedAsync writes a fresh journal snapshot after a coupon is issued, and
 * CheckAsync, ReconcileAsync and RecordIssuedAsync all store their outcome in the shared state's
 * Last.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelvoBex.Domain;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Persistence;

namespace TelvoBex.Application.Integrity;

public sealed class FiscalIntegrityGuard : IFiscalIntegrityGuard
{
    /// <summary>
    /// Audit action name for rows that record a rollback or corrupt-journal mismatch, exposed as a
    /// public constant.
    /// </summary>
    public const string MismatchAction = "Integrity.DbMismatch";

    private readonly IFiscalJournal _journal;
    private readonly LocalDataDirectory _paths;
    private readonly TelradorDbContext _db;
    /// <summary>
    /// Shared state holding Last, the chain and coupon check results and the remembered mismatch
    /// marker; this class reads ChainBlocks and CouponsBlock but does not set them.
    /// </summary>
    private readonly FiscalIntegrityState _state;
    private readonly ILogger<FiscalIntegrityGuard> _logger;

    public FiscalIntegrityGuard(
        IFiscalJournal journal,
        LocalDataDirectory paths,
        TelradorDbContext db,
        FiscalIntegrityState state,
        ILogger<FiscalIntegrityGuard> logger)
    {
        _journal = journal;
        _paths = paths;
        _db = db;
        _state = state;
        _logger = logger;
    }

    /// <summary>
    /// Returns whatever the latest check, reconcile or record stored, without evaluating again.
    /// </summary>
    public FiscalIntegrityResult Last => _state.Last;

    public async Task<FiscalIntegrityResult> CheckAsync(CancellationToken ct = default)
    {
        // With advanceJournal false, a check never rewrites the journal, though it may still save
        // a mismatch audit row.
        var evaluated = await EvaluateAsync(ct, advanceJournal: false).ConfigureAwait(false);
        var combined = WithChain(evaluated);
        _state.Last = combined;
        return combined;
    }

    public async Task ReconcileAsync(CancellationToken ct = default)
    {
        // The repair path: the same evaluation, but it may also bootstrap or roll the journal
        // forward and audit a recovery from the mirror copy.
        var evaluated = await EvaluateAsync(ct, advanceJournal: true).ConfigureAwait(false);
        var combined = WithChain(evaluated);
        _state.Last = combined;

        // Faults are logged rather than thrown, so callers learn the outcome only from Last.
        if (!combined.Ok)
        {
            _logger.LogError(
                "Fiscal integrity fault {Code}: {Message}",
                combined.Code,
                combined.Message);
        }
    }

    /// <summary>
    /// Runs a fresh check before a sale and throws with the fault message, so a blocked sale
    /// surfaces as InvalidOperationException.
    /// </summary>
    public async Task EnsureCanIssueAsync(CancellationToken ct = default)
    {
        var result = await CheckAsync(ct).ConfigureAwait(false);
        if (!result.Ok)
            throw new InvalidOperationException(result.Message!);
    }

    /// <summary>
    /// The coupon must already be saved to the database: the snapshot takes its number, and if the
    /// table's highest number were lower, the next Evaluate would report DbRolledBack.
    /// </summary>
    public async Task RecordIssuedAsync(Coupon coupon, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(coupon);

        // With the database file gone, no snapshot is written; a DbMissing fault is stored in Last
        // before throwing.
        if (!File.Exists(_paths.DatabasePath))
        {
            _state.Last = FiscalIntegrityResult.Fault(
                FiscalIntegrityRules.DbMissing,
                FiscalIntegrityRules.MessageDbMissing);
            throw new InvalidOperationException(_state.Last.Message!);
        }

        var couponCount = await _db.Coupons.CountAsync(ct).ConfigureAwait(false);
        // The snapshot pins the coupon count and the audit tail as they stand at this moment.
        var (auditSeq, auditHash) = await ReadAuditTailAsync(ct).ConfigureAwait(false);

        _journal.Write(new FiscalJournalSnapshot
        {
            CouponNumber = coupon.CouponNumber,
            DailyNumber = coupon.DailyNumber,
            Nuikf = coupon.Nuikf,
            IssuedAtUnix = coupon.IssuedAtUnix,
            CouponCount = couponCount,
            AuditSeq = auditSeq,
            AuditHash = auditHash,
        });

        // Healthy only as far as the database goes; WithChain still applies any chain or coupon
        // block.
        _state.Last = WithChain(FiscalIntegrityResult.Healthy());
    }

    /// <summary>
    /// Returns the Seq and hash of the audit row with the highest Seq, or (0, null) when the audit
    /// log is empty.
    /// </summary>
    private async Task<(long Seq, string? Hash)> ReadAuditTailAsync(CancellationToken ct)
    {
        var tail = await _db.AuditLogs.AsNoTracking()
            .OrderByDescending(x => x.Seq)
            .Select(x => new { x.Seq, x.CurrentHash })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        return tail is null ? (0L, null) : (tail.Seq, tail.CurrentHash);
    }

    /// <summary>
    /// Priority is database fault, then broken audit chain, then tampered coupon; with a healthy
    /// database and both ChainBlocks and CouponsBlock set, the result is AuditChainBroken. A
    /// missing seq or coupon number is reported as 0.
    /// </summary>
    private FiscalIntegrityResult WithChain(FiscalIntegrityResult dbResult)
    {
        if (!dbResult.Ok)
            return dbResult;

        if (_state.ChainBlocks)
        {
            var chain = _state.Chain;
            return FiscalIntegrityResult.Fault(
                FiscalIntegrityRules.AuditChainBroken,
                FiscalIntegrityRules.MessageAuditChainBroken(
                    chain.BrokenAtSeq ?? 0,
                    chain.Reason));
        }

        if (_state.CouponsBlock)
        {
            var coupons = _state.Coupons;
            return FiscalIntegrityResult.Fault(
                FiscalIntegrityRules.CouponTampered,
                FiscalIntegrityRules.MessageCouponTampered(
                    coupons.BadCouponNumber ?? 0,
                    coupons.Reason));
        }

        return dbResult;
    }

    private async Task<FiscalIntegrityResult> EvaluateAsync(CancellationToken ct, bool advanceJournal)
    {
        // File access is checked before anything is read, so an unreachable file yields
        // DataAccessDenied instead of a missing or rolled-back verdict.
        var denied = DataFileAccess.FirstDenied(
            _paths.DatabasePath,
            _paths.FiscalJournalPath,
            _paths.FiscalJournalMirrorPath);

        if (denied is not null)
        {
            // Clears the remembered mismatch marker, as NoteMismatchAsync does for any
            // non-mismatch outcome, since no comparison ran here.
            _state.ForgetMismatch();
            return FiscalIntegrityResult.Fault(
                FiscalIntegrityRules.DataAccessDenied,
                DataAccessDeniedException.MessageFor(denied) + " Shitja është e bllokuar.");
        }

        var dbExists = File.Exists(_paths.DatabasePath);
        var journalRead = _journal.Read();

        FiscalDbCursor cursor;
        if (!dbExists)
        {
            // With no database file the cursor stays zero, and Evaluate decides from the journal
            // alone between a first run and DbMissing.
            cursor = default;
        }
        else
        {
            // Cancellation propagates; any other read error returns DbUnreadable at once, skipping
            // the mismatch audit and journal advance below.
            try
            {
                cursor = await ReadCursorAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Could not read coupon cursor from telrador.db.");
                return FiscalIntegrityResult.Fault(
                    FiscalIntegrityRules.DbUnreadable,
                    FiscalIntegrityRules.MessageDbUnreadable);
            }
        }

        var result = FiscalIntegrityRules.Evaluate(journalRead, cursor, dbExists);
        // Runs before any journal advance, so a mismatch is audited against the journal as it was
        // read.
        await NoteMismatchAsync(result, journalRead, cursor, dbExists, ct).ConfigureAwait(false);

        // Repair path only: record that the journal was read back from its mirror copy.
        if (advanceJournal && journalRead.RecoveredFromMirror)
        {
            var details = $"nr={journalRead.Snapshot?.CouponNumber}|count={journalRead.Snapshot?.CouponCount}";
            await TryAuditAsync("Integrity.JournalRecoveredFromMirror", details, ct).ConfigureAwait(false);
        }

        // Roll the journal forward when the database is ahead of it. Only on the
        // repair path, and only while integrity is otherwise clean: never masks a
        // database rollback.
        if (result.Ok && advanceJournal && FiscalIntegrityRules.ShouldAdvanceJournal(journalRead, cursor, dbExists))
        {
            try
            {
                // No journal yet while rows exist: the bootstrap is logged and audited before the
                // first snapshot is written.
                if (journalRead.Snapshot is null)
                {
                    _logger.LogWarning(
                        "No fiscal journal found while telrador.db has {Count} coupons; bootstrapping the journal from the database.",
                        cursor.CouponCount);
                    await TryAuditAsync(
                            "Integrity.JournalBootstrapped",
                            $"nr={cursor.MaxCouponNumber}|count={cursor.CouponCount}",
                            ct)
                        .ConfigureAwait(false);
                }

                await AdvanceFromDatabaseAsync(cursor, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Advance failures are logged and swallowed; the verdict computed above is still
                // returned.
                _logger.LogError(ex, "Could not advance fiscal journal from telrador.db.");
            }
        }

        return result;
    }

    /// <summary>
    /// Audits a DbRolledBack or JournalCorrupt fault with an existing database file, guarded by the
    /// state's marker; any other outcome clears the marker.
    /// </summary>
    private async Task NoteMismatchAsync(
        FiscalIntegrityResult result,
        FiscalJournalRead journalRead,
        FiscalDbCursor cursor,
        bool dbExists,
        CancellationToken ct)
    {
        var fault = !result.Ok
                    && dbExists
                    && result.Code is FiscalIntegrityRules.DbRolledBack or FiscalIntegrityRules.JournalCorrupt;

        if (!fault)
        {
            _state.ForgetMismatch();
            return;
        }

        var snap = journalRead.Snapshot;
        // The marker embeds both journal and database numbers, so it changes whenever either side
        // changes.
        var marker = $"kodi={result.Code}|regjistriNr={snap?.CouponNumber}|regjistriKuponë={snap?.CouponCount}|bazaNr={cursor.MaxCouponNumber}|bazaKuponë={cursor.CouponCount}";

        // When NoteMismatch returns false, no audit row is written.
        if (!_state.NoteMismatch(marker))
            return;

        // If the audit row cannot be saved, the marker is forgotten so a later evaluation can try
        // again.
        if (!await TryAuditAsync(MismatchAction, marker, ct).ConfigureAwait(false))
            _state.ForgetMismatch();
    }

    /// <summary>
    /// Adds and saves one audit row through the shared context; any exception, cancellation
    /// included, is logged and reported as false.
    /// </summary>
    private async Task<bool> TryAuditAsync(string action, string details, CancellationToken ct)
    {
        try
        {
            _db.AuditLogs.Add(new AuditLog
            {
                Action = action,
                EntityType = "FiscalJournal",
                Details = details,
                At = DateTimeOffset.UtcNow,
            });
            await _db.SaveChangesAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not write audit row {Action}.", action);
            return false;
        }
    }

    /// <summary>
    /// Loads every coupon number and takes the max and count in memory; numbers 3, 7 and 5 give max
    /// 7 and count 3, and an empty table gives (0, 0).
    /// </summary>
    private async Task<FiscalDbCursor> ReadCursorAsync(CancellationToken ct)
    {
        var numbers = await _db.Coupons.AsNoTracking()
            .Select(x => (long)x.CouponNumber)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var max = numbers.Count == 0 ? 0UL : (ulong)numbers.Max();
        return new FiscalDbCursor(max, numbers.Count);
    }

    /// <summary>
    /// Copies the highest-numbered coupon row into a new snapshot, taking the count from the cursor
    /// read earlier rather than recounting; an empty table writes nothing.
    /// </summary>
    private async Task AdvanceFromDatabaseAsync(FiscalDbCursor cursor, CancellationToken ct)
    {
        var row = await _db.Coupons.AsNoTracking()
            .OrderByDescending(x => (long)x.CouponNumber)
            .Select(x => new
            {
                x.CouponNumber,
                x.DailyNumber,
                x.Nuikf,
                x.IssuedAtUnix,
            })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        if (row is null)
            return;

        var (auditSeq, auditHash) = await ReadAuditTailAsync(ct).ConfigureAwait(false);

        _journal.Write(new FiscalJournalSnapshot
        {
            CouponNumber = row.CouponNumber,
            DailyNumber = row.DailyNumber,
            Nuikf = row.Nuikf,
            IssuedAtUnix = row.IssuedAtUnix,
            CouponCount = cursor.CouponCount,
            AuditSeq = auditSeq,
            AuditHash = auditHash,
        });

        _logger.LogInformation(
            "Fiscal journal advanced to coupon {CouponNumber} ({Count} rows).",
            row.CouponNumber,
            cursor.CouponCount);
    }
}
